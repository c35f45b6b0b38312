/*
 * Looks up a CCS entry by id in a local Servers.json file and passes stream, download, recording
 * and PTZ requests on to the shared SocketClient instance. GetCcs creates the file empty if it is
 * missing, reads all of it and filters the deserialised list. The other methods only forward their
 * arguments and return the socket client's result. SubscribeToStream, UnsubscribeFromStream,
 * PTZRequestPresets and PTZSavePreset turn any exception into false. The remaining methods let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalreZa.Entities;

namespace DalreZa.Common
{
    public class CcsServices
    {
        /// <summary>
        /// Captured once by the static constructor, which runs before the first static member is
        /// used, so every method shares the same SocketClient.Instance.
        /// </summary>
        private static SocketClient _socketClient;
        static CcsServices()
        {
            _socketClient = SocketClient.Instance;
        }

        /// <summary>
        /// The relative path resolves against the process's current directory. A missing file is
        /// created empty, so an empty file ends with null just as a file that will not parse does.
        /// </summary>
        public static CCS GetCcs(int id)
        {
            if (!System.IO.File.Exists("Servers.json"))
            {
                File.Create("Servers.json").Close();
            }
            StreamReader sr = File.OpenText("Servers.json");
            string ccsString = sr.ReadToEnd();
            sr.Close();
            CCS ccs = null;
            // Any exception during parsing or filtering is swallowed, so the method returns null
            // instead of throwing. For an empty file, the null list makes the Where call throw,
            // and that also ends in null.
            try
            {
                // FirstOrDefault gives null when no entry has the id, and the first entry in file
                // order when several share it.
                ccs = JsonConvert.DeserializeObject<List<CCS>>(ccsString).Where(x => x.id == id).FirstOrDefault();
                return ccs;

            }
            catch (Exception)
            {
            }

            return ccs;
        }

        public static async Task UnsubscribeAll(CCS ccs)
        {
            await _socketClient.UnsubscribeAll(ccs);
        }

        /// <summary>
        /// A thrown exception and a false reply from the socket client look the same to the caller.
        /// </summary>
        public static async Task<bool> SubscribeToStream(CCS ccs, ushort fepuId, ushort streamID, string MediaPlayerId)
        {
            try
            {
                return await _socketClient.SubscribeToStream(ccs, fepuId, streamID, MediaPlayerId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<bool> UnsubscribeFromStream(CCS ccs, ushort streamID, ushort fepuId)
        {
            try
            {
                return await _socketClient.UnsubscribeFromStream(ccs, streamID, fepuId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Null profile or camera is passed through unchanged to ModifyStream.
        /// </summary>
        public static async Task<bool> ChangeStreamProfile(CCS ccs, ushort streamID, ushort fepuId, ProfileOption newProfile = null, CameraOption newCamera = null)
        {
            return await _socketClient.ModifyStream(ccs, streamID, fepuId, newProfile, newCamera);
        }

        /// <summary>
        /// This overload names the recording by a UTC start time and a length in minutes. The next
        /// one names it by filename. Neither takes a CCS.
        /// </summary>
        public static async Task<bool> StartDownload(ushort fepuId, ushort streamId, int cameraId, DateTime utcDateTime, int durationMinutes, Guid clientId)
        {
            return await _socketClient.StartDownload(fepuId, streamId, cameraId, utcDateTime, durationMinutes, clientId);
        }
        public static async Task<bool> StartDownload(ushort fepuId, ushort streamId, int cameraId, string filename, Guid clientId)
        {
            return await _socketClient.StartDownload(fepuId, streamId, cameraId, filename, clientId);
        }
        public static async Task<bool> CancelDownload(CCS ccs, ushort fepuId, ushort streamId, ushort downloadId)
        {
            return await _socketClient.CancelDownload(ccs, fepuId, streamId, downloadId);
        }

        public static async Task<bool> GetRecordedFileList(ushort fepuId, ushort streamId, int requestId, DateTime utcStartDateTime, DateTime utcEndDateTime)
        {
            return await _socketClient.GetRecordedFileList(fepuId, streamId, requestId, utcStartDateTime, utcEndDateTime);
        }

        public static async Task<bool> PTZStart(CCS ccs, ushort fepuId, ushort streamId, DalreZa.Entities.PTZ ptz)
        {
            return await _socketClient.PTZStart(ccs, fepuId, streamId, ptz);
        }
        public static async Task<bool> PTZGoto(CCS ccs, ushort fepuId, ushort streamId, ushort index)
        {
            return await _socketClient.PTZGotoPreset(ccs, fepuId, streamId, index);
        }

        /// <summary>
        /// Exceptions are mapped to false, in the same way as PTZSavePreset below.
        /// </summary>
        public static async Task<bool> PTZRequestPresets(CCS ccs, ushort fepuId, ushort streamId)
        {
            try
            {
                return await _socketClient.PTZRequestPresets(ccs, fepuId, streamId);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static async Task<bool> PTZSavePreset(CCS ccs, ushort fepuId, ushort streamId, string presetName)
        {
            try
            {
                return await _socketClient.PTZSavePreset(ccs, fepuId, streamId, presetName);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

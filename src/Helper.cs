/*
 * Static utilities used across the client: MAC address lookup, an app-data folder, creating an
 * empty JSON file, splitting a framed byte response, SHA-256 hashing, byte dumps to the log,
 * opening paths in Explorer and appending bytes to a file. The methods share no state and can be
 * called in any order.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using DalreZa.Entities;
using DalreZa.Entities.Enum;

namespace DalreZa.Common
{
    public class Helper
    {
        #region GeneralHelperMethods
        /// <summary>
        /// Returns the address of the first Ethernet interface that is up, in enumeration order.
        /// Other interface types, wireless among them, are skipped, and the result is an empty
        /// string when none match.
        /// </summary>
        public static string GetMacAddress()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up)
                {
                    return FormatMacAddress(nic.GetPhysicalAddress());
                }
            }
            return "";
        }
        /// <summary>
        /// Uppercase hex pairs joined by dashes, e.g. bytes 00 1A 2B give "00-1A-2B". An empty
        /// address gives an empty string.
        /// </summary>
        public static string FormatMacAddress(PhysicalAddress pa)
        {
            StringBuilder sb = new StringBuilder();
            byte[] bytes = pa.GetAddressBytes();
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("X2"));
                if (i != bytes.Length - 1)
                {
                    sb.Append("-");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates the folder under the roaming application-data directory when it is missing, so
        /// callers can write into the returned path at once.
        /// </summary>
        public static string GetAppData(string companyname)
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), companyname);
            if (!Directory.Exists(appData))
            {
                Directory.CreateDirectory(appData);
            }
            return appData;
        }


        public static void CheckJsonExists(string serversJson)
        {
            if (!System.IO.File.Exists(serversJson))
            {
                var fs = System.IO.File.Create(serversJson);
                fs.Close();
            }
        }

        /// <summary>
        /// Splits a frame into a 2-byte id, a 4-byte length and the remaining bytes, all copied raw
        /// with no byte-order conversion. Input shorter than six bytes makes the payload size
        /// negative, and the array allocation throws.
        /// </summary>
        public static OutboundMessage DecompileResponse(byte[] response)
        {
            OutboundMessage retval = new OutboundMessage();

            byte[] payload = new byte[response.Length - 6];
            Array.Copy(response, 6, payload, 0, payload.Length);
            retval.MessageId = response[..2];
            retval.PayloadLength = response[2..6];
            retval.Payload = payload;

            return retval;
        }

        public static void LogInfo(string message)
        {
            Log.Information(message);
        }
        public static void LogError(string message)
        {
            Log.Error(message);
        }

        #endregion

        #region Cryptography
        public static byte[] GetHash(string inputString)
        {
            using HashAlgorithm algorithm = SHA256.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// 64 uppercase hex characters, because SHA-256 gives 32 bytes.
        /// </summary>
        public static string GetHashString(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Example: bytes 1 and 2 build "new byte[] { 1, 2, }", which the Replace trims to "new
        /// byte[] { 1, 2}". An empty array logs "new byte[] { }".
        /// </summary>
        public static void WriteByteArrayToConsole(byte[] bytes)
        {
            StringBuilder allBytes = new StringBuilder("new byte[] { ");
            foreach (var b in bytes)
            {
                allBytes.Append(b.ToString() + ", ");
            }
            allBytes.Append("}");
            Log.Information(allBytes.ToString().Replace(", }", "}"));
        }

        #endregion

        #region Files

        /// <summary>
        /// Launches Explorer with the quoted path, so a file opens in its associated program.
        /// </summary>
        public static void OpenWithDefaultProgram(string path)
        {
            Process fileopener = new Process();

            fileopener.StartInfo.FileName = "explorer";
            fileopener.StartInfo.Arguments = "\"" + path + "\"";
            fileopener.Start();
        }

        public static void OpenUserFolder(string path)
        {
            Process fileopener = new Process();

            fileopener.StartInfo.FileName = "explorer";
            fileopener.StartInfo.Arguments = "\"" + path + "\"";
            fileopener.Start();
        }


        /// <summary>
        /// FileMode.Append creates the file if it is missing and writes after any existing content.
        /// </summary>
        public static void AppendAllBytes(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.Append))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        #endregion
    }
}

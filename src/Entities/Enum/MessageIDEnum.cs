/*
 * Ids of the requests the client writes to a CCS, each sent as a two-byte big-endian id ahead of a
 * four-byte length and the payload. Ids 0 and 1 are not listed: frames with those ids carry four
 * bytes and no length, as CcsPeer.Read reads them.
 */
namespace DalreZa.Entities.Enum
{
    /// <summary>
    /// Ids of the messages that the client sends to the CCS.
    /// </summary>
    public enum MessageIDEnum
    {
        STREAM_START = 2,
        STREAM_STOP = 3,
        STREAM_PAUSE = 4,
        STREAM_PLAY = 5,
        STREAM_LIVE = 6,
        STREAM_FAST = 7,
        STREAM_GOTO = 8,
        CREDENTIALS = 128,
        GET_FEPUS = 132,
        GET_FEPU = 134,
        STREAM_MODIFY = 136,
        STREAM_SUBSCRIBE = 138,
        STREAM_UNSUBSCRIBE = 140,
        START_DOWNLOAD = 143,
        CANCEL_DOWNLOAD = 146,
        PTZ_START = 148,
        PTZ_SAVEPRESET = 149,
        PTZ_DELPRESET = 150,
        PTZ_GOTO = 151,
        PTZ_REQPRESETS = 152,
        GET_RECORDED_FILE_LIST = 157,
        GET_EVENT_LIST = 159,
        EVENT_PLAYBACK = 161,
        EVENT_DOWNLOAD = 162,
        EVENT_DELETE = 163
    }
}

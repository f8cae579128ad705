/*
 * Error numbers carried in the 16-bit error field of a service packet; 0 means success, and
 * HasError is true for any other value.
 */
namespace EasySocket.Common.Net
{
    public static class ErrorCodes
    {
        public const ushort Ok = 0;
        public const ushort CommonError = 1;
        public const ushort InvaildCmd = 3;
        public const ushort InvaildPkgLen = 4;
        public const ushort InvaildToken = 5;
        public const ushort IsNotAuthed = 6;
        public const ushort PkgReadFailed = 16;
        /// <summary>
        /// Set by ServiceConnection when a request's timer fires before its response.
        /// </summary>
        public const ushort RequestTimeout = 17;
        public const ushort RuntimeException = 18;
        public const ushort NotFindPkgHandler = 19;
    }
}

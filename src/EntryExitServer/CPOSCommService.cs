/*
 * Defines request and response records with a byte-exact layout for marshaling between managed
 * code and a fixed binary format, each pairing fixed-size byte buffers with separate length
 * fields.
 */
using System.Runtime.InteropServices;

namespace Solrotia.EntryExitServer
{
    /// <summary>
    /// Pack = 1 removes padding, so requestID starts at byte 4 rather than 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CPOSCommServiceRequest
    {
        public int version;
        public ulong requestID;
        public int requestCode;
        public int cardListType;
        public uint actualCardPrefix;
        public uint actualCardSuffix;
        public long expiry1;
        public long expiry2;
        public uint token1Length;
        public uint token2Length;
        /// <summary>
        /// When marshaled, this array must hold exactly 128 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] token1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] token2;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CPOSCommServiceResponse
    {
        public int version;
        public ulong requestID;
        public int responseCode;
        public uint fakeCardNumberLength;
        public uint tokenLength;
        public long created;
        public long expiry;
        public int cardFound;
        /// <summary>
        /// When marshaled, this buffer is fixed at 20 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] fakeCardNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] token;
    }
}

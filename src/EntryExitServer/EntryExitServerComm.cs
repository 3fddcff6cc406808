using System.Runtime.InteropServices;

namespace Solrotia.EntryExitServer
{
	/// <summary>
	/// Converts the Entry/Exit Server's binary frames to and from their structures
	/// </summary>
	public static class EntryExitServerComm
	{
		/// <summary>
		/// Decodes a response frame received from the Entry/Exit Server
		/// </summary>
		/// <param name="buffer">
		/// buffer starting with the response frame
		/// </param>
		/// <returns>
		/// the response
		/// </returns>
		public static CPOSCommServiceResponse decodeResponse(byte[] buffer)
		{
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try
			{
				return (CPOSCommServiceResponse)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(CPOSCommServiceResponse));
			}
			finally
			{
				handle.Free();
			}
		}

		/// <summary>
		/// Encodes a request frame for the Entry/Exit Server
		/// </summary>
		/// <param name="request">
		/// the request
		/// </param>
		/// <returns>
		/// the request frame
		/// </returns>
		public static byte[] encodeRequest(CPOSCommServiceRequest request)
		{
			byte[] buffer = new byte[Marshal.SizeOf(typeof(CPOSCommServiceRequest))];
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try
			{
				Marshal.StructureToPtr(request, handle.AddrOfPinnedObject(), false);
			}
			finally
			{
				handle.Free();
			}
			return buffer;
		}
	}
}

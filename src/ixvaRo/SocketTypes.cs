/*
 * Declares a progress callback delegate and small enums for socket data direction, state and
 * payload events.
 */
namespace ixvaRo
{
	public delegate void GetResponseCallback(ResponseCallbackType AType, object AValue);
	public enum ResponseCallbackType { PayloadTotalLength, PayloadCurrentSize, PayloadDownloadFinished }
	public enum SocketDataType { Request, Response }
	public enum SocketDataState { Ok, Warning, Error }
}

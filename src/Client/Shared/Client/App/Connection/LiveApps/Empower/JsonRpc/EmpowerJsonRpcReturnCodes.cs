using System.Text.Json.Serialization;
using SharedResources = Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc {
	/// <summary>
	/// These instances are shared by every request. Codes are grouped as follows: -1 to -4 general,
	/// -101 login state, -200 URI format and -2001 user action. All of them lie outside the
	/// reserved range from -32768 to -32000.
	/// </summary>
	public static class EmpowerJsonRpcReturnCodes {

		/// <summary>
		/// Success carries the boolean true as its result object.
		/// </summary>
		public static readonly EmpowerJsonRpcResult GeneralSuccess = EmpowerJsonRpcResult.CreateResult(true);
		public static readonly EmpowerJsonRpcResult GeneralError = EmpowerJsonRpcResult.CreateError(-1, SharedResources.DisplayMessages.JsonRpcErrorRequestFailed);
		public static readonly EmpowerJsonRpcResult InternalError = EmpowerJsonRpcResult.CreateError(-2, SharedResources.DisplayMessages.JsonRpcErrorInternalError);
		public static readonly EmpowerJsonRpcResult NotImplementedError = EmpowerJsonRpcResult.CreateError(-3, SharedResources.DisplayMessages.JsonRpcErrorNotImplemented);
		public static readonly EmpowerJsonRpcResult TimeoutError = EmpowerJsonRpcResult.CreateError(-4, SharedResources.DisplayMessages.JsonRpcErrorTimeout);

		public static readonly EmpowerJsonRpcResult LoginStateInvalid = EmpowerJsonRpcResult.CreateError(-101, SharedResources.DisplayMessages.JsonRpcLoginStateInvalid);

		public static readonly EmpowerJsonRpcResult BadUriFormatError = EmpowerJsonRpcResult.CreateError(-200, SharedResources.DisplayMessages.JsonRpcBadUriFormat);

		public static readonly EmpowerJsonRpcResult UaRequestNotFoundError = EmpowerJsonRpcResult.CreateError(-2001, SharedResources.DisplayMessages.JsonRpcUaRequestNotFound);

		/// <summary>
		/// <see cref="StreamJsonRpc.Protocol.JsonRpcResult"/> will return an internal error code if ever receiving 'user errors'
		/// exceptions between -32768 and -32000.
		/// Thus creating 'RemoteInvocationExceptions' with <see cref="FunctionErrorReturnCode"/> is used instead of regular exceptions.
		/// The resulting exception is caught and the exception message included inside the result object
		/// </summary>
		public const int FunctionErrorReturnCode = -10;
	}
}

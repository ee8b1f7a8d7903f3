/*
 * Holds either a successful JSON-RPC result or a RemoteInvocationException, depending on which
 * private constructor the factory methods call. CreateErrorWithCustomMessage always uses code -10.
 */
using System;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc {
	public class EmpowerJsonRpcResult {

		readonly JsonRpcResult _jsonResult;
		readonly RemoteInvocationException _jsonError;
		readonly Boolean _success;

		private EmpowerJsonRpcResult(JsonRpcResult jsonResult) {
			_success = true;
			_jsonResult = jsonResult;
		}

		/// <summary>
		/// On success, returns the wrapped Result object. On failure, throws the stored exception
		/// instead of returning. For the shared static results, this is the same exception instance
		/// every time.
		/// </summary>
		public Object GetResultObject() {
			if (_success) return _jsonResult.Result;

			throw _jsonError;
		}

		private EmpowerJsonRpcResult(RemoteInvocationException error) {
			_success = false;
			_jsonError = error;
		}

		public static EmpowerJsonRpcResult CreateResult(Object result) {
			return new EmpowerJsonRpcResult(new JsonRpcResult { Result = result });
		}

		public static EmpowerJsonRpcResult CreateError(Int32 code, String error) {
			return new EmpowerJsonRpcResult(new RemoteInvocationException(error, code, (object)null));
		}

		public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(String error) {
			return new EmpowerJsonRpcResult(
				new RemoteInvocationException(error, EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode, (object)null));
		}
	}
}

/*
 * Disposable REST client offering connect, typed fetch, file upload and connection reset.
 */
using System;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Controller;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public interface IRestFetcher : IDisposable
{
    void Connect();

    /// <summary>
    /// The new() constraint lets an implementation instantiate the result type.
    /// </summary>
    TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, AuthorizationHeader header, int extraTimeout = 0)
        where TReturnType : new();

    Task UploadAsync(string uri, string filePath, AuthorizationHeader header);

    void ResetConnection();
}

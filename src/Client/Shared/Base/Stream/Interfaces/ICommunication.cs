/*
 * Contract for a raw byte channel that connects to an optional address and sends and reads byte
 * arrays, either synchronously or asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces
{
    public interface ICommunication : IDisposable
    {
        void Send(byte[] data);
        Task SendAsync(byte[] data);
        byte[] Read(int extraTimeout = 0);
        Task<byte[]> ReadAsync();
        void Connect(string ipAddress = null);
    }
}

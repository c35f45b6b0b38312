/*
 * Forwards fepu list and fepu capability requests to the shared SocketClient instance and returns
 * its result unchanged.
 */
using System;
using System.Threading.Tasks;
using DalreZa.Entities;

namespace DalreZa.Common
{
    public class FepuServices
    {
        private SocketClient _socketClient;
        public FepuServices()
        {
            _socketClient = SocketClient.Instance;
        }

        public async Task<bool> GetFepus(CCS ccs)
        {
            return await _socketClient.GetFepus();
        }

        public async Task<bool> GetFepuCapabilities(CCS ccs, Fepu fepu)
        {
            return await _socketClient.GetFepuCapabilities(ccs, fepu);
        }
    }
}

using System.Collections.Concurrent;
using System.Linq;
using Miletia.Common.Models;

namespace Miletia.Common.P2P
{
    /// <summary>
    /// Peer to peer engine of the agent: keeps the history of the downloaded chunks, keyed by
    /// file name followed by the start and end offsets.
    /// </summary>
    public class P2PEngine
    {
        private readonly ConcurrentDictionary<string, ChunkState> chunkHistory = new ConcurrentDictionary<string, ChunkState>();

        /// <summary>
        /// Running engine; null while no engine is started.
        /// </summary>
        public static P2PEngine Instance { get; private set; }

        /// <summary>
        /// Forgets the chunks of a file.
        /// </summary>
        public static void ResetChunkHistory(string file)
        {
            var history = Instance?.chunkHistory;
            if (history == null)
            {
                return;
            }

            foreach (var key in history.Keys.Where(x => x.StartsWith(file.Trim())))
            {
                ChunkState removed;
                history.TryRemove(key, out removed);
            }
        }

        public void SetChunkHistory(string key, ChunkState state)
        {
            this.chunkHistory[key] = state;
        }

        public void SetChunkHistoryStatus(string key, bool writed)
        {
            ChunkState state;
            if (this.chunkHistory.TryGetValue(key, out state))
            {
                state.Writed = writed;
            }
        }

        /// <summary>
        /// Asks the other agents for the bytes between both offsets; null when no agent had them.
        /// No peer transport exists in this build, so no agent answers.
        /// </summary>
        public byte[] RequestAgents(IModelTransfer model, long offsetStart, long offsetEnd)
        {
            return null;
        }
    }
}

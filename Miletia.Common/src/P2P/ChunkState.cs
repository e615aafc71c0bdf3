namespace Miletia.Common.P2P
{
    /// <summary>
    /// State of a downloaded chunk in the chunk history
    /// </summary>
    public class ChunkState
    {
        /// <summary>
        /// Chunk written to the target file
        /// </summary>
        public bool Writed { get; set; }

        /// <summary>
        /// Checksum the manager gave for the chunk
        /// </summary>
        public string Checksum { get; set; }
    }
}

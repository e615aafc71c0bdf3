/*
 * Serializable purge command payload holding a message number, its parameter strings and the
 * message text.
 */
namespace Miletia.Common.Models.Common
{
    using System;

    [Serializable]
    public class PurgeModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Message { get; set; }
    }
}

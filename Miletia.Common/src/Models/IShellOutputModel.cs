/*
 * Result of a shell run: a nullable exit code, an encoding code page, and output as a list of byte
 * arrays.
 */
using System.Collections;
using System.Collections.Generic;

namespace Miletia.Common.Models
{
    public interface IShellOutputModel : IModel
    {
        int? ExitCode { get; set; }

        int EncodingCodePage { get; set; }
        
        IList<byte[]> Output { get; set; }
    }
}

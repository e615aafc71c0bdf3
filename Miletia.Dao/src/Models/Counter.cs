/*
 * Serializable pair of integer counts, Results and Total.
 */
using System;

namespace Miletia.Dao.Models
{
    [Serializable]
    public class Counter
    {
        public int Results { get; set; }
        public int Total { get; set; }
    }
}

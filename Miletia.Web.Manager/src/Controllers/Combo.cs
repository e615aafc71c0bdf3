using System;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Two values sent back together as one JSON answer (Item1, Item2), e.g. a success flag and
    /// its messages.
    /// </summary>
    public class Combo<T1, T2> : Tuple<T1, T2>
    {
        public Combo(T1 item1, T2 item2) : base(item1, item2)
        {
        }
    }
}

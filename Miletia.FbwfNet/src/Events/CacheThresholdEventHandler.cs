/*
 * A delegate signature for cache-threshold notifications that carry plain EventArgs.
 */
using System;

namespace Miletia.FbwfNet.Events {
    public delegate void CacheThresholdEventHandler(object sender, EventArgs e);
}

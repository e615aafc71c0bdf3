/*
 * Sender-plus-EventArgs signature for the CacheThreshold event of CacheThresholdEvent.
 */
using System;

namespace Miletia.FbwfNet.Events
{
    public delegate void CacheThresholdEventHandler(object sender, EventArgs e);
}

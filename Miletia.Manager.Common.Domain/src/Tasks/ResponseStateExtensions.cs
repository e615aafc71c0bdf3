namespace Miletia.Manager.Common.Domain.Tasks
{
    /// <summary>
    ///     Define extensions for the Response State enum.
    /// </summary>
    public static class ResponseStateExtensions
    {
        /// <summary>
        ///     Determines whether the response is still not taken by an agent.
        /// </summary>
        public static bool IsNotTaken(this ResponseState state)
        {
            // Scheduled and Published are the only states that count as not yet taken by an agent.
            return state == ResponseState.Scheduled || state == ResponseState.Published;
        }

        /// <summary>
        ///     Determines whether the response is in an ending state.
        /// </summary>
        public static bool IsFinalState(this ResponseState state)
        {
            // Ignored counts as final, and Error does not; an Error response can therefore still
            // change state.
            return state == ResponseState.ReturnSuccess ||
                   state == ResponseState.ReturnFailed ||
                   state == ResponseState.ReturnSuccessPersisted ||
                   state == ResponseState.ReturnFailedPersisted ||
                   state == ResponseState.Ignored;
        }

        /// <summary>
        ///     Determines whether the response is in an error state.
        /// </summary>
        public static bool IsErrorState(this ResponseState state)
        {
            // Error is an error state but not a final one, so both checks are needed to tell a
            // response that has failed for good.
            return state == ResponseState.Error ||
                   state == ResponseState.ReturnFailed ||
                   state == ResponseState.ReturnFailedPersisted;
        }
    }
}

namespace Miletia.Common.Command
{
    /// <summary>
    /// Values of a command's DependsOn: Previous makes it run only when the command before it
    /// did not end in an error or a warning.
    /// </summary>
    public static class DependsOn
    {
        public const int Previous = 1;
    }
}

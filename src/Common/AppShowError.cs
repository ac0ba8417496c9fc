namespace EM.Common
{
    /// <summary>
    /// Tells how the process runs: Main clears _isService in console mode, OnStart sets it.
    /// </summary>
    public static class AppShowError
    {
        public static bool _isService = false;
    }//C
}//NS

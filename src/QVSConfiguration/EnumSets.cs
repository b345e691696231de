namespace QVSConfiguration
{
    public static class EnumSets
    {
        /// <summary>
        /// Parameters of QVSConfig.xml, each kept under its own name as the ID of a Parameter element.
        /// </summary>
        public enum PValues
        {
            // Launch the jobs that have no start delay as soon as the worker starts.
            pvNOW_ST_IMAGE,
            // Write launch and download errors to the diagnostics file.
            pvSVC_IMAGE
        }
    }
}

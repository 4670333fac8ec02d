namespace Solrotia.MIPPluginCommons {
    public static class Definition {
        /// <summary>
        /// Name of the licence certificate embedded in a plug-in's assembly, after the namespace of its plug-in definition.
        /// </summary>
        public const string LicenceResourceClassPath = ".Resources.licence.cer";
    }
}

namespace XdeltaLibrary
{
    public delegate void InfoDelegate(XdeltaManager.XdeltaInfo message);
    public delegate void ErrorDelegate(string message);
    public delegate void progressDelegate(int progress);

    /// <summary>
    /// Public entry point; it forwards info, progress and error events from the creator and
    /// applicator to its own static events.
    /// </summary>
    public static class XdeltaManager
    {
        static public event InfoDelegate outputData;
        static public event progressDelegate outputProgress;
        static public event ErrorDelegate outputError;

        /// <summary>
        /// Both values are shared by creator and applicator to build patch paths; changing either
        /// breaks previously produced patch sets.
        /// </summary>
        static public string xdeltaFolder = "xdelta";
        static public string xdeltaExt = ".xdelta";

        public struct XdeltaInfo
        {
            public string name;

            public XdeltaInfo(string _name)
            {
                name = _name;
            }
        }

        public static void createXdelta(string originalFolder, string modifyFolder, string outputFolder)
        {
            XdeltaCreator xdeltaCreator = new XdeltaCreator();
            // Handlers are added on every call and never removed, so repeated calls forward each
            // message more than once.
            XdeltaCreator.outputData += receiveInfoData;
            XdeltaCreator.outputError += receiveError;
            xdeltaCreator.create(originalFolder, modifyFolder, outputFolder);
        }

        public static void applyXdelta(string originalFolder, string jsonFile, string outputFolder, bool verbose = true)
        {
            XdeltaApplicator xdeltaApplicator = new XdeltaApplicator();
            XdeltaApplicator.outputData += receiveInfoData;
            XdeltaApplicator.outputProgress += receiveProgress;
            XdeltaApplicator.outputError += receiveError;
            xdeltaApplicator.apply(originalFolder, jsonFile, outputFolder, verbose);
        }

        public static List<string> getJsonData(string jsonPath)
        {
            return JsonEditor.getAllFiles(jsonPath);
        }

        private static void receiveInfoData(XdeltaInfo message)
        {
            outputData?.Invoke(message);
        }

        private static void receiveProgress(int progress)
        {
            outputProgress?.Invoke(progress);
        }

        private static void receiveError(string message)
        {
            outputError?.Invoke(message);
        }
    }
}

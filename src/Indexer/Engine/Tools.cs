using System;

namespace Indexer.Engine
{
    public static class Tools
    {
        /// <summary>
        /// A progress step answers false when the user cancelled the job; the job then stops here.
        /// </summary>
        public static void ThrowExceptionIfInterrupted(bool stepResult)
        {
            if (!stepResult)
                throw new OperationCanceledException();
        }
    }
}

/*
 * Finds the parser for a file by asking each registered parser in array order and returning the
 * first that accepts it, or null when none does. Both Match overloads go through Registered, which
 * runs every parser's Initialize once before any parser is asked.
 */
namespace Indexer.Engine.Parsers
{
    /// <summary>
    /// The registered parsers, asked in order for each file. They are initialized once, before
    /// the first one is asked.
    /// </summary>
    public static class Parsers
    {
        private static readonly IParser[] _parsers =
        {
            new FilterParser(".docx")
        };
        private static bool _initialized;

        public static IParser Match(string fileName, byte[] previewBuffer)
        {
            foreach (IParser parser in Registered())
                if (parser.Accepts(fileName, previewBuffer))
                    return parser;

            return null;
        }

        public static IParser Match(string fileName, string previewBuffer)
        {
            foreach (IParser parser in Registered())
                if (parser.Accepts(fileName, previewBuffer))
                    return parser;

            return null;
        }

        private static IParser[] Registered()
        {
            // The lock makes a caller on another thread wait until every parser is initialized, so
            // no parser is asked before its Initialize has run.
            lock (_parsers)
            {
                if (!_initialized)
                {
                    foreach (IParser parser in _parsers)
                        parser.Initialize();
                    _initialized = true;
                }
            }
            return _parsers;
        }
    }
}

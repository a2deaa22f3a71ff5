// Stands in for Lucene.Net 2.0 (Lucene.Net.Analysis): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System.IO;

namespace Lucene.Net.Analysis
{
    public abstract class Analyzer
    {
        public abstract TokenStream TokenStream(string fieldName, TextReader reader);
    }

    /// <summary>
    /// A sequence of tokens; Next returns null at the end.
    /// </summary>
    public abstract class TokenStream
    {
        public abstract Token Next();

        public virtual void Close()
        {
        }
    }

    public class Token
    {
        private string _text;
        private int _start;
        private int _end;

        public Token(string text, int start, int end)
        {
            _text = text;
            _start = start;
            _end = end;
        }

        public string TermText() => _text;
    }

    /// <summary>
    /// A token stream over a TextReader; Close closes the reader.
    /// </summary>
    public abstract class Tokenizer : TokenStream
    {
        protected TextReader input;

        protected Tokenizer(TextReader input)
        {
            this.input = input;
        }

        public override void Close()
        {
            if (input != null)
                input.Close();
            input = null;
        }
    }

    /// <summary>
    /// Emits the runs of characters that IsTokenChar accepts, each passed through Normalize. Runs
    /// longer than 255 characters are split.
    /// </summary>
    public abstract class CharTokenizer : Tokenizer
    {
        private char[] _buffer = new char[4096];
        private int _index;
        private int _length;
        private int _offset;
        private char[] _word = new char[255];

        protected CharTokenizer(TextReader input)
            : base(input)
        {
        }

        protected abstract bool IsTokenChar(char c);

        protected virtual char Normalize(char c) => c;

        public override Token Next()
        {
            int length = 0;
            int start = 0;
            while (true)
            {
                if (_index >= _length)
                {
                    _index = 0;
                    _length = input == null ? 0 : input.Read(_buffer, 0, _buffer.Length);
                    if (_length <= 0)
                    {
                        _length = 0;
                        if (length == 0)
                            return null;
                        break;
                    }
                }

                char c = _buffer[_index++];
                _offset++;
                if (IsTokenChar(c))
                {
                    if (length == 0)
                        start = _offset - 1;
                    _word[length++] = Normalize(c);
                    if (length == _word.Length)
                        break;
                }
                else if (length > 0)
                    break;
            }
            return new Token(new string(_word, 0, length), start, start + length);
        }
    }

    public class LetterTokenizer : CharTokenizer
    {
        public LetterTokenizer(TextReader input)
            : base(input)
        {
        }

        protected override bool IsTokenChar(char c) => char.IsLetter(c);
    }
}

// Stands in for Lucene.Net 2.0 (Lucene.Net.Analysis): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System.IO;
using System.Text;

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

        public Token(string text)
        {
            _text = text;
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
    /// Emits the runs of characters that IsTokenChar accepts, each passed through Normalize.
    /// </summary>
    public abstract class CharTokenizer : Tokenizer
    {
        private StringBuilder _word = new StringBuilder();

        protected CharTokenizer(TextReader input)
            : base(input)
        {
        }

        protected abstract bool IsTokenChar(char c);

        protected virtual char Normalize(char c) => c;

        public override Token Next()
        {
            _word.Length = 0;
            int c;
            while ((c = input.Read()) >= 0)
            {
                if (IsTokenChar((char)c))
                    _word.Append(Normalize((char)c));
                else if (_word.Length > 0)
                    break;
            }
            return _word.Length > 0 ? new Token(_word.ToString()) : null;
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

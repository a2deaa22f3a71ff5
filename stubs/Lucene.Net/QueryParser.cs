// Stands in for Lucene.Net 2.0 (Lucene.Net.QueryParsers): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.Search;

namespace Lucene.Net.QueryParsers
{
    /// <summary>
    /// Parses queries over one field: quoted phrases or bare words, joined by AND and OR (AND
    /// binds tighter, a missing operator means OR), with parentheses. Each phrase is analyzed;
    /// one token gives a term, several a phrase at consecutive positions, none nothing.
    /// </summary>
    public class QueryParser
    {
        private string _field;
        private Analyzer _analyzer;
        private string _text;
        private int _position;

        public QueryParser(string field, Analyzer analyzer)
        {
            _field = field;
            _analyzer = analyzer;
        }

        public Query Parse(string query)
        {
            _text = query ?? "";
            _position = 0;
            Query result = ParseOr();
            SkipSpaces();
            if (_position < _text.Length)
                throw Error("Unexpected '" + _text[_position] + "'");
            return result;
        }

        private FormatException Error(string message)
        {
            return new FormatException(message + " at position " + _position + " in query: " + _text);
        }

        private void SkipSpaces()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
                _position++;
        }

        /// <summary>
        /// Consumes the operator word when it comes next as a whole word.
        /// </summary>
        private bool TakeOperator(string word)
        {
            SkipSpaces();
            int end = _position + word.Length;
            if (end > _text.Length
                || string.CompareOrdinal(_text, _position, word, 0, word.Length) != 0
                || (end < _text.Length && !char.IsWhiteSpace(_text[end]) && _text[end] != '(' && _text[end] != '"'))
                return false;
            _position = end;
            return true;
        }

        private bool AtClauseStart()
        {
            SkipSpaces();
            return _position < _text.Length && _text[_position] != ')';
        }

        private Query ParseOr()
        {
            List<Query> clauses = new List<Query>();
            clauses.Add(ParseAnd());
            while (TakeOperator("OR") || AtClauseStart())
                clauses.Add(ParseAnd());
            return Combine(clauses, false);
        }

        private Query ParseAnd()
        {
            List<Query> clauses = new List<Query>();
            clauses.Add(ParseClause());
            while (TakeOperator("AND"))
                clauses.Add(ParseClause());
            return Combine(clauses, true);
        }

        private static Query Combine(List<Query> clauses, bool required)
        {
            if (clauses.Count == 1)
                return clauses[0];

            BooleanQuery result = new BooleanQuery();
            foreach (Query clause in clauses)
                result.Add(clause, required);
            return result;
        }

        private Query ParseClause()
        {
            SkipSpaces();
            if (_position >= _text.Length)
                throw Error("Missing term");

            char c = _text[_position];
            if (c == '(')
            {
                _position++;
                Query result = ParseOr();
                SkipSpaces();
                if (_position >= _text.Length || _text[_position] != ')')
                    throw Error("Missing ')'");
                _position++;
                return result;
            }
            if (c == ')')
                throw Error("Unexpected ')'");

            StringBuilder phrase = new StringBuilder();
            if (c == '"')
            {
                _position++;
                while (true)
                {
                    if (_position >= _text.Length)
                        throw Error("Missing closing quote");
                    c = _text[_position++];
                    if (c == '"')
                        break;
                    if (c == '\\' && _position < _text.Length)
                        c = _text[_position++];
                    phrase.Append(c);
                }
            }
            else
                while (_position < _text.Length && !char.IsWhiteSpace(_text[_position])
                    && _text[_position] != '(' && _text[_position] != ')' && _text[_position] != '"')
                    phrase.Append(_text[_position++]);

            return Analyze(phrase.ToString());
        }

        private Query Analyze(string phrase)
        {
            List<Term> terms = new List<Term>();
            TokenStream stream = _analyzer.TokenStream(_field, new StringReader(phrase));
            try
            {
                Token token;
                while ((token = stream.Next()) != null)
                    terms.Add(new Term(_field, token.TermText()));
            }
            finally
            {
                stream.Close();
            }

            if (terms.Count == 0)
                return new BooleanQuery();
            if (terms.Count == 1)
                return new TermQuery(terms[0]);
            return new PhraseQuery(terms);
        }
    }
}

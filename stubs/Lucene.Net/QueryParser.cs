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
    /// Parses quoted texts joined by AND and OR (AND binds tighter), with parentheses. A text is
    /// analyzed: one token gives that term, several a phrase at consecutive positions, none a
    /// query that matches nothing.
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
            _text = query;
            _position = 0;
            Query result = ParseOr();
            if (SkipSpaces() < _text.Length)
                throw Error("Unexpected '" + _text[_position] + "'");
            return result;
        }

        private FormatException Error(string message) => new FormatException(message + " at " + _position + " in the query " + _text);

        private int SkipSpaces()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
                _position++;
            return _position;
        }

        private bool Take(string word)
        {
            if (SkipSpaces() + word.Length > _text.Length || string.CompareOrdinal(_text, _position, word, 0, word.Length) != 0)
                return false;
            _position += word.Length;
            return true;
        }

        /// <summary>
        /// Takes AND or OR when it stands as a word, followed by a space, '(' or '"'.
        /// </summary>
        private bool TakeOperator(string op)
        {
            int end = SkipSpaces() + op.Length;
            if (end >= _text.Length || string.CompareOrdinal(_text, _position, op, 0, op.Length) != 0 || char.IsLetterOrDigit(_text[end]))
                return false;
            _position = end;
            return true;
        }

        private Query ParseOr() => Combine(ParseAnd, "OR", false);

        private Query ParseAnd() => Combine(ParseClause, "AND", true);

        private Query Combine(Func<Query> parse, string op, bool required)
        {
            List<Query> clauses = new List<Query> { parse() };
            while (TakeOperator(op))
                clauses.Add(parse());
            if (clauses.Count == 1)
                return clauses[0];

            BooleanQuery result = new BooleanQuery();
            foreach (Query clause in clauses)
                result.Add(clause, required);
            return result;
        }

        private Query ParseClause()
        {
            if (Take("("))
            {
                Query result = ParseOr();
                if (!Take(")"))
                    throw Error("Missing ')'");
                return result;
            }
            if (!Take("\""))
                throw Error("Expected '\"' or '('");

            StringBuilder phrase = new StringBuilder();
            while (_position < _text.Length && _text[_position] != '"')
                phrase.Append(_text[_position++]);
            if (_position++ >= _text.Length)
                throw Error("Missing '\"'");

            List<Term> terms = new List<Term>();
            TokenStream stream = _analyzer.TokenStream(_field, new StringReader(phrase.ToString()));
            try
            {
                for (Token token = stream.Next(); token != null; token = stream.Next())
                    terms.Add(new Term(_field, token.TermText()));
            }
            finally
            {
                stream.Close();
            }
            return new PhraseQuery(terms);
        }
    }
}

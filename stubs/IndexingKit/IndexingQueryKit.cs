// Stand-in for the maker's framework TELTATRO.IndexingQueryKit (outside code that cannot be had): the search-query
// parser whose words are recorded per query. Only the members the project calls.
//
// The words of a query, in quoted phrases too, make up WordList; the operators (the upper-case words AND, OR and
// NOT), quotes and parentheses do not. A word is a run of letters, digits and '_', which may hold single ', -, . or &
// between two such characters (don't, e-mail, 3.5, AT&T). Other characters separate words.
using System.Collections.Generic;

namespace TELTATRO.IndexingQueryKit
{
    /// <summary>A token of a query.</summary>
    public class Token
    {
        internal Token(string text)
        {
            Text = text;
        }

        /// <summary>The text of the token as written in the query.</summary>
        public string Text { get; private set; }
    }

    /// <summary>A word node of a parsed query.</summary>
    public class Node
    {
        internal Node(Token token)
        {
            Token = token;
        }

        public Token Token { get; private set; }
    }

    /// <summary>Parses a search query into the list of its words.</summary>
    public class Parser
    {
        private readonly string mQuery;
        private readonly List<Node> mWordList = new List<Node>();

        private Parser(string query)
        {
            mQuery = query ?? string.Empty;
        }

        public static Parser Create(string query)
        {
            return new Parser(query);
        }

        public IEnumerable<Node> WordList
        {
            get { return mWordList; }
        }

        public void Parse()
        {
            mWordList.Clear();
            int i = 0;
            while (i < mQuery.Length)
            {
                if (!IsWordChar(mQuery[i]))
                {
                    i++;
                    continue;
                }
                int start = i;
                while (i < mQuery.Length && (IsWordChar(mQuery[i]) || (IsJoiner(mQuery[i]) && i + 1 < mQuery.Length && IsWordChar(mQuery[i + 1]))))
                {
                    i++;
                }
                string word = mQuery.Substring(start, i - start);
                if (word != "AND" && word != "OR" && word != "NOT")
                {
                    mWordList.Add(new Node(new Token(word)));
                }
            }
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        private static bool IsJoiner(char c)
        {
            return c == '\'' || c == '\u2019' || c == '-' || c == '.' || c == '&';
        }
    }
}

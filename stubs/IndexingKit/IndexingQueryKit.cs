// Stand-in for the maker's framework TELTATRO.IndexingQueryKit (outside code that cannot be had): the search-query
// parser whose words are recorded per query. Only the members the project calls.
//
// Query syntax:  query   := orExpr
//                orExpr  := andExpr ( "OR" andExpr )*
//                andExpr := notExpr ( ["AND"] notExpr )*        (neighbouring terms are joined by AND)
//                notExpr := "NOT" notExpr | primary
//                primary := word | "quoted phrase" | "(" orExpr ")"
// Operators are the upper-case words AND, OR and NOT; in lower case they are plain words. A word is a run of letters,
// digits and '_', which may hold single ', -, . or & between two such characters (don't, e-mail, 3.5, AT&T). Other
// characters separate words. The parser is lenient as search boxes need: a missing ")" is closed at the end, and a
// stray ")" or an operator without its operand is skipped. The words of the query, in phrases too, and not the
// operators or parentheses, make up WordList.
using System;
using System.Collections.Generic;
using System.Text;

namespace TELTATRO.IndexingQueryKit
{
    /// <summary>A token of a query.</summary>
    public class Token
    {
        internal enum TokenKind
        {
            Word,
            Phrase,
            And,
            Or,
            Not,
            Open,
            Close,
        }
        private TokenKind mKind;

        internal Token(TokenKind kind, string text)
        {
            mKind = kind;
            Text = text;
        }

        /// <summary>The text of the token as written in the query.</summary>
        public string Text { get; private set; }

        internal TokenKind Kind
        {
            get { return mKind; }
        }
    }

    /// <summary>A node of a parsed query: a word, a phrase or an operator over its child nodes.</summary>
    public class Node
    {
        private List<Node> mChildren = new List<Node>();

        internal Node(Token token)
        {
            Token = token;
        }

        /// <summary>The token of the node (for a word node, the word).</summary>
        public Token Token { get; private set; }

        internal List<Node> Children
        {
            get { return mChildren; }
        }
    }

    /// <summary>Parses a search query into a tree of nodes and the list of its words.</summary>
    public class Parser
    {
        private string mQuery;
        private List<Token> mTokens;
        private int mPosition;
        private Node mRoot;
        private List<Node> mWordList = new List<Node>();

        private Parser(string query)
        {
            mQuery = query ?? string.Empty;
        }

        /// <summary>A parser for a query; call Parse() before reading WordList.</summary>
        public static Parser Create(string query)
        {
            return new Parser(query);
        }

        /// <summary>The word nodes of the parsed query, in the order written.</summary>
        public IEnumerable<Node> WordList
        {
            get { return mWordList; }
        }

        /// <summary>Parses the query.</summary>
        public void Parse()
        {
            mTokens = Tokenize(mQuery);
            mPosition = 0;
            mWordList.Clear();

            mRoot = null;
            while (mPosition < mTokens.Count)
            {
                Node node = ParseOr();
                if (node != null)
                {
                    mRoot = mRoot == null ? node : Combine(Token.TokenKind.And, "AND", mRoot, node);
                }
                else
                {
                    // A token no expression can start with (a stray ")" or a dangling operator).
                    mPosition++;
                }
            }

            CollectWords(mRoot);
        }

        #region Tokens
        private static List<Token> Tokenize(string query)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < query.Length)
            {
                char c = query[i];
                if (c == '(')
                {
                    tokens.Add(new Token(Token.TokenKind.Open, "("));
                    i++;
                }
                else if (c == ')')
                {
                    tokens.Add(new Token(Token.TokenKind.Close, ")"));
                    i++;
                }
                else if (c == '"' || c == '\u201C' || c == '\u201D')
                {
                    int end = query.IndexOfAny(new[] { '"', '\u201C', '\u201D' }, i + 1);
                    if (end < 0)
                    {
                        end = query.Length;
                    }
                    string phrase = query.Substring(i + 1, end - i - 1).Trim();
                    if (phrase.Length > 0)
                    {
                        tokens.Add(new Token(Token.TokenKind.Phrase, phrase));
                    }
                    i = end + 1;
                }
                else if (IsWordChar(c))
                {
                    int start = i;
                    i = ReadWord(query, i);
                    string word = query.Substring(start, i - start);
                    switch (word)
                    {
                        case "AND":
                            tokens.Add(new Token(Token.TokenKind.And, word));
                            break;
                        case "OR":
                            tokens.Add(new Token(Token.TokenKind.Or, word));
                            break;
                        case "NOT":
                            tokens.Add(new Token(Token.TokenKind.Not, word));
                            break;
                        default:
                            tokens.Add(new Token(Token.TokenKind.Word, word));
                            break;
                    }
                }
                else
                {
                    i++;
                }
            }
            return tokens;
        }

        /// <summary>Reads a word from start; returns the index after it.</summary>
        private static int ReadWord(string text, int start)
        {
            int i = start;
            while (i < text.Length)
            {
                if (IsWordChar(text[i]))
                {
                    i++;
                }
                else if (IsJoiner(text[i]) && i + 1 < text.Length && IsWordChar(text[i + 1]))
                {
                    i += 2;
                }
                else
                {
                    break;
                }
            }
            return i;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        private static bool IsJoiner(char c)
        {
            return c == '\'' || c == '\u2019' || c == '-' || c == '.' || c == '&';
        }

        /// <summary>The words of a phrase, as word tokens.</summary>
        private static IEnumerable<Token> PhraseWords(string phrase)
        {
            int i = 0;
            while (i < phrase.Length)
            {
                if (IsWordChar(phrase[i]))
                {
                    int start = i;
                    i = ReadWord(phrase, i);
                    yield return new Token(Token.TokenKind.Word, phrase.Substring(start, i - start));
                }
                else
                {
                    i++;
                }
            }
        }
        #endregion

        #region Grammar
        private Token Peek()
        {
            return mPosition < mTokens.Count ? mTokens[mPosition] : null;
        }

        private Node ParseOr()
        {
            Node left = ParseAnd();
            while (Peek() != null && Peek().Kind == Token.TokenKind.Or)
            {
                Token op = mTokens[mPosition++];
                Node right = ParseAnd();
                if (left == null)
                {
                    left = right;
                }
                else if (right != null)
                {
                    left = Combine(Token.TokenKind.Or, op.Text, left, right);
                }
            }
            return left;
        }

        private Node ParseAnd()
        {
            Node left = ParseNot();
            while (true)
            {
                Token next = Peek();
                if (next == null || next.Kind == Token.TokenKind.Or || next.Kind == Token.TokenKind.Close)
                {
                    return left;
                }

                string opText = "AND";
                if (next.Kind == Token.TokenKind.And)
                {
                    opText = next.Text;
                    mPosition++;
                }

                Node right = ParseNot();
                if (left == null)
                {
                    left = right;
                }
                else if (right != null)
                {
                    left = Combine(Token.TokenKind.And, opText, left, right);
                }
            }
        }

        private Node ParseNot()
        {
            Token next = Peek();
            if (next != null && next.Kind == Token.TokenKind.Not)
            {
                mPosition++;
                Node operand = ParseNot();
                if (operand == null)
                {
                    return null;
                }
                Node node = new Node(next);
                node.Children.Add(operand);
                return node;
            }
            return ParsePrimary();
        }

        private Node ParsePrimary()
        {
            Token next = Peek();
            if (next == null)
            {
                return null;
            }

            switch (next.Kind)
            {
                case Token.TokenKind.Word:
                    mPosition++;
                    return new Node(next);
                case Token.TokenKind.Phrase:
                    mPosition++;
                    Node phrase = new Node(next);
                    foreach (Token word in PhraseWords(next.Text))
                    {
                        phrase.Children.Add(new Node(word));
                    }
                    return phrase;
                case Token.TokenKind.Open:
                    mPosition++;
                    Node inner = ParseOr();
                    if (Peek() != null && Peek().Kind == Token.TokenKind.Close)
                    {
                        mPosition++;
                    }
                    return inner;
                default:
                    // An operator where an operand belongs: AND/OR without a left side, or ")" right after "(".
                    if (next.Kind == Token.TokenKind.And)
                    {
                        mPosition++;
                        return ParseNot();
                    }
                    return null;
            }
        }

        private static Node Combine(Token.TokenKind kind, string text, Node left, Node right)
        {
            Node node = new Node(new Token(kind, text));
            node.Children.Add(left);
            node.Children.Add(right);
            return node;
        }

        private void CollectWords(Node node)
        {
            if (node == null)
            {
                return;
            }
            if (node.Token.Kind == Token.TokenKind.Word)
            {
                mWordList.Add(node);
            }
            foreach (Node child in node.Children)
            {
                CollectWords(child);
            }
        }
        #endregion
    }
}

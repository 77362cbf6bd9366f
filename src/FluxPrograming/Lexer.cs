/*
 * Turns script text into a flat list of typed tokens by repeatedly taking the longest regex match
 * at the front of the remaining text, tracking line and column as it goes. Whitespace produces no
 * tokens. When it contains a newline, the tabs that follow it are compared with a stack of open
 * depths to emit INDENT or DEDENT tokens, and any depths still open are closed at the end of
 * input. String tokens whose inner text parses as JSON are retyped JSON. RefineTokens is a
 * separate pass over the result that retypes identifiers as VARIABLE, KEY or VALUE from their
 * neighbours, for the parser's key/value message syntax.
 */
using System.Text.RegularExpressions;

namespace EvreNia.FluxPrograming
{
    public class Lexer
    {
        /// <summary>
        /// Maps each token type to its alternative spellings. Every pattern is tried against the
        /// front of the remaining text, and the longest match among all of them wins.
        /// </summary>
        private readonly Dictionary<TokenType, List<Regex>> _tokenDefinitions;
        /// <summary>
        /// Stack of open indentation depths, counted in tabs, whose top is the current block's
        /// depth. It belongs to the instance, and Tokenize pushes a base level of 0 on each call.
        /// </summary>
        private Stack<int> _indentationLevels = new Stack<int>();

        public Lexer()
        {
            // Multi-word spellings rely on longest match. For "GREATER THAN 5", GREATER_THAN
            // matches 12 characters while IDENTIFIER matches only GREATER (7), so the operator
            // wins, and ELSE IF beats ELSE the same way. Single-word keywords tie in length with
            // IDENTIFIER, and a tie keeps whichever match was seen first.
            _tokenDefinitions = new Dictionary<TokenType, List<Regex>>
        {
            { TokenType.ON, new List<Regex> { new Regex(@"^ON\b") } },
            { TokenType.MQTT_TOPIC, new List<Regex> { new Regex(@"^MQTT_TOPIC\b") } },
            { TokenType.SET, new List<Regex> { new Regex(@"^SET\b"), new Regex(@"^ASSIGN\b"), new Regex(@"^DEFINE\b") } },
            { TokenType.TO, new List<Regex> { new Regex(@"^TO\b"), new Regex(@"^WITH\b"), new Regex(@"^AS\b") } },
            { TokenType.FROM, new List<Regex> { new Regex(@"^FROM\b") } },
            { TokenType.MESSAGE, new List<Regex> { new Regex(@"^MESSAGE\b"), new Regex(@"^MSG\b") } },
            { TokenType.BOTH, new List<Regex> { new Regex(@"^BOTH\b") } },
            { TokenType.AND, new List<Regex> { new Regex(@"^AND\b") } },
            { TokenType.RECEIVED, new List<Regex> { new Regex(@"^RECEIVED\b"), new Regex(@"^GOT\b"), new Regex(@"^FETCHED\b") } },
            { TokenType.COMBINE, new List<Regex> { new Regex(@"^COMBINE\b"), new Regex(@"^JOIN\b"), new Regex(@"^MERGE\b") } },
            { TokenType.INTO, new List<Regex> { new Regex(@"^INTO\b") } },
            { TokenType.PUBLISH, new List<Regex> { new Regex(@"^PUBLISH\b"), new Regex(@"^SEND\b"), new Regex(@"^BROADCAST\b") } },
            { TokenType.INSTALL_ASSET, new List<Regex> { new Regex(@"^INSTALL_ASSET\b"), new Regex(@"^ADD_ASSET\b"), new Regex(@"^REGISTER_ASSET\b") } },
            { TokenType.AS, new List<Regex> { new Regex(@"^AS\b") } },
            { TokenType.LOOP, new List<Regex> { new Regex(@"^LOOP\b"), new Regex(@"^REPEAT\b"), new Regex(@"^ITERATE\b") } },
            { TokenType.TIMES, new List<Regex> { new Regex(@"^TIMES\b") } },
            { TokenType.IF, new List<Regex> { new Regex(@"^IF\b") } },
            { TokenType.NOT, new List<Regex> { new Regex(@"^NOT\b"), new Regex(@"^ISN'T\b"), new Regex(@"^AIN'T\b") } },
            { TokenType.EQUALS, new List<Regex> { new Regex(@"^EQUALS\b"), new Regex(@"^IS\b"), new Regex(@"^MATCHES\b") } },
            { TokenType.GREATER_THAN, new List<Regex> { new Regex(@"^GREATER THAN\b"), new Regex(@"^HIGHER THAN\b"), new Regex(@"^MORE THAN\b"), new Regex(@"^ABOVE\b") } },
            { TokenType.LOWER_THAN, new List<Regex> { new Regex(@"^LOWER THAN\b"), new Regex(@"^LESS THAN\b"), new Regex(@"^BELOW\b"), new Regex(@"^UNDER\b") } },
            { TokenType.NOT_EQUALS, new List<Regex> { new Regex(@"^NOT EQUALS\b"), new Regex(@"^DOESN'T EQUAL\b"), new Regex(@"^ISN'T EQUAL TO\b") } },
            { TokenType.ELSE, new List<Regex> { new Regex(@"^ELSE\b") } },
            { TokenType.ELSE_IF, new List<Regex> { new Regex(@"^ELSE IF\b"), new Regex(@"^ELIF\b") } },
            { TokenType.SWITCH, new List<Regex> { new Regex(@"^SWITCH\b"), new Regex(@"^SELECT\b") } },
            { TokenType.CASE, new List<Regex> { new Regex(@"^CASE\b") } },
            { TokenType.DEFAULT, new List<Regex> { new Regex(@"^DEFAULT\b") } },
            { TokenType.STRING, new List<Regex> { new Regex(@"""(\\.|[^""])*""")}},
            { TokenType.NUMBER, new List<Regex> { new Regex(@"^\d+") } },
            { TokenType.IDENTIFIER, new List<Regex> { new Regex(@"^[a-zA-Z0-9_/\-\.]+") } },
            { TokenType.WHITESPACE, new List<Regex> { new Regex(@"^\s+") } },
            { TokenType.VARIABLE, new List<Regex> { new Regex(@"^\$[a-zA-Z0-9_]+") } },
            { TokenType.KEY, new List<Regex> { new Regex(@"^[a-zA-Z0-9_]+") } },
            { TokenType.COMMA, new List<Regex> { new Regex(@"^,") } },

        };
        }
        /// <summary>
        /// Rewrites token types in place and returns the same list. Because it walks forward, a KEY
        /// set at i is visible when i + 2 is checked. Example: TO mode IS on lexes as TO,
        /// IDENTIFIER, EQUALS (from IS), IDENTIFIER. The name mode becomes KEY because EQUALS
        /// follows and TO precedes it, then on becomes VALUE because EQUALS and a KEY precede it.
        /// </summary>
        public List<Token> RefineTokens(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.Type == TokenType.IDENTIFIER)
                {
                    // Check if the identifier is a variable (starts with '$')
                    if (token.Value.StartsWith("$"))
                    {
                        tokens[i].Type = TokenType.VARIABLE;
                    }
                    // Check if the identifier is a key if it is followed by an equals sign and preceded by the word "TO" or a comma
                    else if (i > 0 && i < tokens.Count - 1 && tokens[i + 1].Type == TokenType.EQUALS && (tokens[i - 1].Type == TokenType.TO || tokens[i - 1].Type == TokenType.COMMA))
                    {
                        tokens[i].Type = TokenType.KEY;
                    }
                    else if (i > 1 && tokens[i - 1].Type == TokenType.EQUALS && tokens[i - 2].Type == TokenType.KEY)
                    {
                        tokens[i].Type = TokenType.VALUE;
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// Each pass tries every pattern against the front of the remaining text, keeps the longest
        /// match, then cuts those characters off. The loop ends when no text remains.
        /// </summary>
        public List<Token> Tokenize(string sourceCode)
        {
            List<Token> tokens = new List<Token>();
            int line = 1;
            int column = 1;
            _indentationLevels.Push(0);

            while (!string.IsNullOrEmpty(sourceCode))
            {
                Token matchToken = null;
                int maxTokenLength = 0;

                foreach (var tokenDefinition in _tokenDefinitions)
                {
                    foreach (var regex in tokenDefinition.Value)
                    {
                        Match match = regex.Match(sourceCode);
                        // The Index == 0 test keeps only matches at the very front, which matters
                        // for the STRING pattern, the one with no ^ anchor. The strict > means a
                        // later pattern must be longer to replace an earlier match.
                        if (match.Success && match.Index == 0 && match.Length > maxTokenLength)
                        {
                            maxTokenLength = match.Length;
                            matchToken = new Token
                            {
                                Type = tokenDefinition.Key,
                                Value = match.Value,
                                Line = line,
                                Column = column
                            };
                        }
                    }
                }

                // A character that no pattern matches is dropped and only advances the column; no
                // token or error is produced.
                if (matchToken == null)
                {
                    sourceCode = sourceCode.Substring(1);
                    column++;
                    continue;
                }

                // The quotes are trimmed only for this check, and the token keeps its quoted
                // value. Example: "42" trims to 42, which deserializes to a number, so the token
                // becomes JSON. Text that is not JSON throws JsonReaderException and the token
                // stays STRING.
                if (matchToken.Type == TokenType.STRING)
                {
                    string potentialJson = matchToken.Value.Trim('"');
                    try
                    {
                        var jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject(potentialJson);
                        if (jsonObject != null)
                        {
                            matchToken.Type = TokenType.JSON;
                        }
                    }
                    catch (Newtonsoft.Json.JsonReaderException)
                    {
                        // Not a valid JSON, continue as STRING
                    }
                }

                if (matchToken.Type == TokenType.WHITESPACE)
                {

                    // Whitespace tokens are never emitted. HandleIndentation advances line and
                    // column past the whitespace.
                    HandleIndentation(matchToken, tokens, ref line, ref column);
                    sourceCode = sourceCode.Substring(maxTokenLength);
                }
                else
                {
                    tokens.Add(matchToken);
                    UpdateLineAndColumn(matchToken, ref line, ref column);
                    sourceCode = sourceCode.Substring(maxTokenLength);
                }
            }

            // Closes each depth still open at end of input with a DEDENT, so INDENT and DEDENT
            // counts balance for the parser's blocks. The base 0 stays on the stack.
            while (_indentationLevels.Peek() > 0)
            {
                tokens.Add(new Token { Type = TokenType.DEDENT, Value = "", Line = line, Column = column });
                _indentationLevels.Pop();
            }

            return tokens;
        }



        private void UpdateLineAndColumn(Token token, ref int line, ref int column)
        {
            int newLines = token.Value.Count(c => c == '\n');
            line += newLines;
            if (newLines > 0)
            {
                // After a newline the column counts from the characters following the last one.
                // Example: a newline followed by two tabs has length 3 and its newline at index 0,
                // so the column becomes 3, just past the tabs.
                column = token.Value.Length - token.Value.LastIndexOf('\n');
            }
            else
            {
                column += token.Value.Length;
            }
        }

        /// <summary>
        /// Depth counts only leading tabs; spaces add nothing. Only the text after the last newline
        /// is the next line's indentation.
        /// </summary>
        private void HandleIndentation(Token token, List<Token> tokens, ref int line, ref int column)
        {
            // Line and column are advanced before any token is added, so INDENT and DEDENT carry
            // the line they open or close on. Their Column holds the tab depth, not a character
            // position.
            bool hasNewline = token.Value.Contains("\n");
            string[] lines = token.Value.Split('\n');
            UpdateLineAndColumn(token, ref line, ref column);

            // Skip(lines.Length - 1) leaves only the last element, the text after the final
            // newline.
            foreach (string lineValue in lines.Skip(lines.Length - 1))
            {
                // Skips whitespace with no newline, such as the gap between words.
                if (!hasNewline)
                {
                    continue;
                }

                int currentIndentation = lineValue.TakeWhile(c => c == '\t').Count();

                // A deeper line pushes a single level, even when it jumps several tabs.
                if (currentIndentation > _indentationLevels.Peek())
                {
                    tokens.Add(new Token { Type = TokenType.INDENT, Value = "", Line = line, Column = currentIndentation });
                    _indentationLevels.Push(currentIndentation);
                }
                else if (currentIndentation < _indentationLevels.Peek())
                {
                    // Pops, emitting one DEDENT each, until the top is no deeper than the line.
                    // Example: with 0,1,2 open, a line with no tabs gives two DEDENTs. A depth
                    // between stacked levels is not pushed: with 0,2 open, a one-tab line pops 2
                    // and leaves 0 on top.
                    while (_indentationLevels.Count > 0 && currentIndentation < _indentationLevels.Peek())
                    {
                        tokens.Add(new Token { Type = TokenType.DEDENT, Value = "", Line = line, Column = currentIndentation });
                        _indentationLevels.Pop();
                    }
                }
            }
        }

    }
}

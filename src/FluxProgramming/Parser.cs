using System.Text;
using EvreNia.FluxPrograming;

namespace EvreNia.FluxProgramming
{

    /// <summary>
    /// One entry per token type name, giving the C# text to emit and which token types may follow.
    /// </summary>
    public class TokenInfo
    {
        public string CSharp { get; set; }    // The CSharp code template for the token
        public List<string> Next { get; set; } // The next allowed tokens
        public bool UseDirectAppend { get; set; } // true if no formatting needed
    }

    public class Parser
    {
        private Dictionary<string, TokenInfo> _config;
        private List<Token> _tokens;
        private int _position;
        private StringBuilder _csharpCode = new StringBuilder();

        /// <summary>
        /// Keys in config must equal TokenType.ToString() names, for example "PUBLISH".
        /// </summary>
        public Parser(Dictionary<string, TokenInfo> config, List<Token> tokens)
        {
            _config = config;
            _tokens = tokens;
        }

        public string Parse()
        {
            while (_position < _tokens.Count)
            {
                ParseToken(_tokens[_position]);
            }

            return _csharpCode.ToString();
        }

        /// <summary>
        /// Emits C# for one token and then recursively handles the allowed follow tokens. Each name
        /// in Next is checked once, in list order, against whatever token is current when its turn
        /// comes.
        /// </summary>
        private void ParseToken(Token token)
        {
            if (!_config.ContainsKey(token.Type.ToString()))
            {
                throw new Exception($"No config for token {token.Type}");
            }

            var tokenInfo = _config[token.Type.ToString()];

            if (tokenInfo.CSharp != null)
            {
                if (tokenInfo.UseDirectAppend)
                {
                    _csharpCode.Append(tokenInfo.CSharp);
                }
                else if (tokenInfo.CSharp.Contains("{1}"))
                {
                    // A template with {1} takes the following token's value and consumes it. On the
                    // last token there is none, and {1} stays empty.
                    _csharpCode.AppendFormat(tokenInfo.CSharp, token.Value, _tokens.ElementAtOrDefault(_position + 1)?.Value);
                    _position++; // increment the position so that it skips the next token (that was part of the statement)
                }
                else
                {
                    _csharpCode.AppendFormat(tokenInfo.CSharp, token.Value);
                }
            }

            _position++;

            // A token can be followed by another token
            // That next token have to be configured to be parsed
            if (tokenInfo.Next != null)
            {
                foreach (var nextToken in tokenInfo.Next)
                {
                    if (_position >= _tokens.Count)
                    {
                        return;
                    }
                    // Only a follower of the listed type is parsed here; any other token is left
                    // for the main loop in Parse.
                    if (_tokens[_position].Type.ToString() == nextToken)
                    {
                        ParseToken(_tokens[_position]);
                    }
                }
            }
        }
    }
}

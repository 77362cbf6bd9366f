/*
 * Defines the syntax tree for the scripting language, a recursive-descent parser that builds it
 * from lexer tokens, and a generator that turns it back into C# source text. ASTParser walks the
 * token list with a single position cursor. Its helpers consume the tokens they read, while
 * ExpectToken only checks the current one, so callers advance afterwards. Top-level PUBLISH and IF
 * statements become nodes, block bodies keep only SET assignments, and everything else is skipped.
 * CSharpGenerator maps each node type to a C# fragment, rendering $variables as GetTopicPayload
 * calls and publishes as StationRuntime.SendPublishOfTopic calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EvreNia.FluxPrograming;

namespace EvreNia.FluxProgramming
{
    /// <summary>
    /// Common base with no members; the parser and generator tell nodes apart by type tests.
    /// </summary>
    public abstract class ASTNode { }
    public class EventTrigger : ASTNode { public string Topic { get; set; } }
    public class CyclicTrigger : ASTNode { public string Interval { get; set; } }
    public class ScheduledTrigger : ASTNode { public string Time { get; set; } }
    /// <summary>
    /// Built by ParseExpression. Left may itself be a BinaryExpression, giving a left-leaning
    /// chain.
    /// </summary>
    public class BinaryExpression : ASTNode { public ASTNode Left { get; set; } public TokenType Operator { get; set; } public ASTNode Right { get; set; } }
    /// <summary>
    /// Identifier is the raw token after SET, taken without checking its type.
    /// </summary>
    public class AssignmentExpression : ASTNode { public Token Identifier { get; set; } public ASTNode Value { get; set; } }
    /// <summary>
    /// As parsed, ElseIfStatement and FalseBody exclude each other: an ELSE_IF fills the former and
    /// an ELSE fills the latter.
    /// </summary>
    public class IfStatement : ASTNode
    {
        public ASTNode Condition { get; set; }
        public List<ASTNode> TrueBody { get; set; } = new List<ASTNode>();
        public List<ASTNode> FalseBody { get; set; } = new List<ASTNode>();
        public IfStatement ElseIfStatement { get; set; }
    }
    public class VariableExpression : ASTNode
    {
        public string Name { get; set; }
    }
    public class LiteralExpression : ASTNode
    {
        /// <summary>
        /// Holds the whole token. For STRING and JSON the value still includes its surrounding
        /// quotes.
        /// </summary>
        public Token Value { get; set; }
    }
    public class IdentifierExpression : ASTNode
    {
        public Token Token { get; set; }
    }
    public class PublishStatement : ASTNode
    {
        public string Topic { get; set; }
        public ASTNode Message { get; set; }
    }
    public class MessageNode : ASTNode
    {
        public List<KeyValuePairNode> Pairs { get; set; } = new List<KeyValuePairNode>();
    }
    public class KeyValuePairNode : ASTNode
    {
        public string Key { get; set; }
        public ASTNode Value { get; set; }  // This will be an expression, possibly a variable
    }

    /// <summary>
    /// Keeps one cursor over the token list. Every parse method starts at CurrentToken and leaves
    /// the cursor just past what it used.
    /// </summary>
    public class ASTParser
    {
        private List<Token> _tokens;
        private int _position;

        public ASTParser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        /// <summary>
        /// Null once the cursor passes the end, which is what the parse loops test instead of the
        /// count.
        /// </summary>
        public Token CurrentToken => _position < _tokens.Count ? _tokens[_position] : null;

        /// <summary>
        /// Advances even past the end, logging instead of failing, so CurrentToken turns null
        /// rather than throwing.
        /// </summary>
        public void ConsumeToken()
        {
            if (_position < _tokens.Count)
            {
                var consumedToken = _tokens[_position]; // Get the token at the current position
                Console.WriteLine($"Consuming Token: {consumedToken.Type}, Value: '{consumedToken.Value}', Position: {_position}");
            }
            else
            {
                Console.WriteLine($"Attempted to consume token beyond the end of the list.");
            }

            _position++; // Move to the next token
        }

        /// <summary>
        /// Collects top-level PUBLISH and IF statements. A token of any other type is skipped one
        /// at a time. Returns the node when exactly one statement was found, a Script holding them
        /// as RunActions when more were found, otherwise null.
        /// </summary>
        public ASTNode Parse()
        {
            var scriptNodes = new List<ASTNode>();
            // Built up front but returned only when several statements are found.
            var script = new Script();

            while (CurrentToken != null)
            {
                if (CurrentToken.Type == TokenType.PUBLISH)
                {
                    scriptNodes.Add(ParsePublishStatement());
                }
                else if (CurrentToken.Type == TokenType.IF)
                {
                    scriptNodes.Add(ParseIfStatement());
                }
                else
                {
                    ConsumeToken();
                }
            }

            if (scriptNodes.Count > 1)
            {
                script.RunActions = scriptNodes;
                return script;
            }
            return scriptNodes.Count == 1 ? scriptNodes[0] : null;
        }


        /// <summary>
        /// The first ConsumeToken drops IF, or ELSE_IF when called recursively for an else-if
        /// chain. ExpectToken only checks for INDENT; ParseBlock's skip branch is what consumes it.
        /// </summary>
        public IfStatement ParseIfStatement()
        {
            Console.WriteLine($"Parsing IF stattment starting at position: {_position}");

            ConsumeToken();

            ASTNode condition = ParseExpression();

            ExpectToken(TokenType.INDENT); // Ensure INDENT before statements
            var trueBody = ParseBlock();   // Parse the statements inside the block
            IfStatement elseIfStatement = null;
            List<ASTNode> falseBody = new List<ASTNode>();


            // Example: IF $t ABOVE 20, a block, ELIF $t BELOW 5, a block, ELSE, a block. This
            // gives an IfStatement whose ElseIfStatement holds the ELIF part. The ELSE attaches to
            // that nested node, because the recursive call is what meets it.
            if (CurrentToken != null)
            {
                if (CurrentToken.Type == TokenType.ELSE_IF)
                {
                    elseIfStatement = ParseIfStatement();
                }
                else if (CurrentToken.Type == TokenType.ELSE)
                {
                    ConsumeToken(); // Consume ELSE token
                    ExpectToken(TokenType.INDENT);
                    falseBody = ParseBlock();
                }
            }

            return new IfStatement { Condition = condition, TrueBody = trueBody, ElseIfStatement = elseIfStatement, FalseBody = falseBody };
        }



        /// <summary>
        /// Keeps only SET statements. Any other token, including the leading INDENT and nested IF
        /// or PUBLISH keywords, is skipped one at a time. The first DEDENT ends the block and is
        /// consumed; running out of tokens before one throws.
        /// </summary>
        public List<ASTNode> ParseBlock()
        {
            var statements = new List<ASTNode>();

            Console.WriteLine($"Parsing Block starting at position: {_position}");

            // Continue parsing statements until a DEDENT is encountered
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                if (CurrentToken.Type == TokenType.SET)
                {
                    statements.Add(ParseAssignment());
                }
                else
                {
                    ConsumeToken();
                }
            }

            if (CurrentToken == null)
            {
                throw new Exception("Unexpected end of tokens. Expected DEDENT.");
            }
            ConsumeToken();
            // Ensure that a DEDENT token is consumed at the end of the block
            return statements;
        }

        /// <summary>
        /// Accepts only VARIABLE, IDENTIFIER, STRING, JSON, NUMBER or VALUE, and throws on anything
        /// else.
        /// </summary>
        public ASTNode ParseIdentifierValue()
        {
            switch (CurrentToken.Type)
            {
                case TokenType.VARIABLE:
                    return ParseVariable();
                case TokenType.IDENTIFIER:
                    var idToken = CurrentToken;
                    ConsumeToken();
                    return new IdentifierExpression { Token = idToken };
                case TokenType.STRING:
                case TokenType.JSON:
                case TokenType.NUMBER:
                // Unlike ParsePrimaryExpression, this accepts VALUE tokens, which RefineTokens
                // produces for the right side of key pairs.
                case TokenType.VALUE:
                    var valueToken = CurrentToken;
                    ConsumeToken();
                    return new LiteralExpression { Value = valueToken };
                default:
                    throw new Exception($"Unexpected token type: {CurrentToken.Type} in ParseIdentifierValue");
            }
        }

        public ASTNode ParseVariable()
        {
            // Drops the leading $ so the generator gets the bare name.
            var variableName = CurrentToken.Value.TrimStart('$');
            ConsumeToken();
            return new VariableExpression { Name = variableName };
        }



        /// <summary>
        /// Folds operators left to right with no precedence. Example: a IS 1 AND b yields
        /// BinaryExpression(BinaryExpression(a, EQUALS, 1), AND, b).
        /// </summary>
        public ASTNode ParseExpression()
        {
            Console.WriteLine($"Parsing Expression starting at position: {_position}");

            ASTNode left = ParsePrimaryExpression();

            while (IsBinaryOperator(CurrentToken.Type))
            {
                TokenType operatorType = CurrentToken.Type;
                ConsumeToken();
                ASTNode right = ParsePrimaryExpression();
                left = new BinaryExpression { Left = left, Operator = operatorType, Right = right };
            }

            return left;
        }

        /// <summary>
        /// Returns null and consumes nothing for any token other than IDENTIFIER, VARIABLE, STRING,
        /// JSON or NUMBER. Callers get a null node.
        /// </summary>
        public ASTNode ParsePrimaryExpression()
        {
            Console.WriteLine($"Parsing Primary Expression starting at position: {_position}");

            if (CurrentToken.Type == TokenType.IDENTIFIER)
            {
                var idToken = CurrentToken;
                ConsumeToken();
                return new IdentifierExpression { Token = idToken };
            }
            else if (CurrentToken.Type == TokenType.VARIABLE)
            {
                return ParseVariable();
            }
            else if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.JSON || CurrentToken.Type == TokenType.NUMBER)
            {
                var literalToken = CurrentToken;
                ConsumeToken();
                return new LiteralExpression { Value = literalToken };
            }

            return null;
        }


        /// <summary>
        /// Expects SET name TO value in that order. The three leading tokens are consumed without
        /// checking their types, and the value may be null if ParsePrimaryExpression finds no
        /// operand.
        /// </summary>
        public AssignmentExpression ParseAssignment()
        {
            Console.WriteLine($"Parsing Assignment starting at position: {_position}");
            ConsumeToken(); // Consume SET

            Token identifier = CurrentToken;
            ConsumeToken(); // Consume IDENTIFIER

            ConsumeToken(); // Consume TO

            ASTNode value = ParsePrimaryExpression(); // Parse the value being assigned.

            return new AssignmentExpression { Identifier = identifier, Value = value };
        }

        public PublishStatement ParsePublishStatement()
        {
            Console.WriteLine($"Parsing expression starting at position: {_position}");

            ConsumeToken(); // Consume PUBLISH
            // ExpectToken does not advance, hence the ConsumeToken after each check. The topic
            // must lex as IDENTIFIER, whose pattern allows /, - and ., so home/temp is one token.
            string topic = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();

            ExpectToken(TokenType.TO);
            ConsumeToken();

            ASTNode message = null;

            // A single value is tried first. A KEY, which RefineTokens assigns to a name after TO
            // or a comma and before EQUALS, starts a key/value list instead. Any other token
            // leaves Message null.
            if (CurrentToken.Type == TokenType.IDENTIFIER ||
                CurrentToken.Type == TokenType.STRING ||
                CurrentToken.Type == TokenType.JSON ||
                CurrentToken.Type == TokenType.NUMBER ||
                CurrentToken.Type == TokenType.VARIABLE)
            {
                message = ParseIdentifierValue();  // Handles variables and literals
            }
            else if (CurrentToken.Type == TokenType.KEY)
            {
                var messageNode = new MessageNode();

                // Example: TO mode IS on, level IS 3 gives the pairs mode = on (VALUE) and level =
                // 3 (NUMBER). A comma continues the loop only if another KEY follows; otherwise
                // the loop ends with the comma already consumed.
                do
                {
                    string key = ExpectToken(TokenType.KEY).Value;
                    ConsumeToken();

                    ExpectToken(TokenType.EQUALS);
                    ConsumeToken();

                    ASTNode value = ParseIdentifierValue();
                    messageNode.Pairs.Add(new KeyValuePairNode { Key = key, Value = value });

                    if (CurrentToken?.Type != TokenType.COMMA) break;
                    ConsumeToken();
                } while (CurrentToken != null && CurrentToken.Type == TokenType.KEY);

                message = messageNode;
            }
             
            return new PublishStatement { Topic = topic, Message = message };
        }




        /// <summary>
        /// Returns the current token without consuming it, and throws with the list of accepted
        /// types when it does not match.
        /// </summary>
        private Token ExpectToken(params TokenType[] expectedTypes)
        {
            if (!expectedTypes.Contains(CurrentToken.Type))
            {
                throw new Exception($"Expected one of {string.Join(", ", expectedTypes)}, but found {CurrentToken.Type}.");
            }
            return CurrentToken;
        }

        /// <summary>
        /// Uses System.Text.Json to write each entry as a property of one JSON object.
        /// </summary>
        private string ConvertMessagePartsToJson(Dictionary<string, string> messageParts)
        {
            return JsonSerializer.Serialize(messageParts);
        }

        private bool IsBinaryOperator(TokenType type)
        {
            return type == TokenType.EQUALS ||
                   type == TokenType.NOT_EQUALS ||
                   type == TokenType.GREATER_THAN ||
                   type == TokenType.LOWER_THAN ||
                   type == TokenType.AND ||
                   type == TokenType.OR;
        }
    }

    /// <summary>
    /// Produces C# source text, mapping each node type to one fragment and generating child nodes
    /// recursively.
    /// </summary>
    public class CSharpGenerator
    {

        public string Generate(ASTNode node)
        {
            // A node of no listed type, including null, reaches the empty string at the end, so a
            // null Message generates as empty text.
            switch (node)
            {
                case BinaryExpression binaryExpression:
                    var left = Generate(binaryExpression.Left);
                    var right = Generate(binaryExpression.Right);
                    var operatorSymbol = GetOperatorSymbol(binaryExpression.Operator);
                    // No parentheses are added, so nesting shows only through C# precedence: a IS
                    // 1 AND b prints as a == 1 && b.
                    return $"{left} {operatorSymbol} {right}";

                case AssignmentExpression assignmentExpression:
                    return $"{assignmentExpression.Identifier.Value} = {Generate(assignmentExpression.Value)};\n";

                case IfStatement ifStatement:
                    var trueBodyStatements = string.Join("", ifStatement.TrueBody.Select(Generate));
                    var elseIfStatement = ifStatement.ElseIfStatement != null ? "else " + Generate(ifStatement.ElseIfStatement) : "";
                    var falseBodyStatements = string.Join("", ifStatement.FalseBody.Select(Generate));
                    // Example: with one SET in each branch, the result is if (cond), a braced
                    // block with x = 1;, then else and a braced block with x = 2;, each on its own
                    // lines. An else-if is emitted as else followed by the nested if text.
                    var falseBody = ifStatement.FalseBody.Count > 0 ? "else\n{\n" + falseBodyStatements + "}\n" : "";

                    return $"if ({Generate(ifStatement.Condition)})\n{{\n{trueBodyStatements}}}\n{elseIfStatement}{falseBody}";

                case VariableExpression variableExpression:
                    return $"GetTopicPayload(\"{variableExpression.Name}\")";

                case LiteralExpression literal:
                    // STRING token values keep their quotes from the lexer. They are stripped and
                    // added back so the output is one quoted C# string, and the inner text,
                    // escapes included, is copied unchanged.
                    if (literal.Value.Type == TokenType.STRING)
                    {
                        var stringValue = literal.Value.Value.ToString();
                        if (stringValue.StartsWith("\"") && stringValue.EndsWith("\""))
                        {
                            stringValue = stringValue.Substring(1, stringValue.Length - 2);
                        }
                        return $"\"{stringValue}\"";
                    }
                    else if (literal.Value.Type == TokenType.NUMBER)
                    {
                        return literal.Value.Value.ToString();
                    }
                    else if (literal.Value.Type == TokenType.IDENTIFIER)
                    {
                        return $"{literal.Value.Value}";
                    }
                    // JSON and VALUE tokens end up here and are emitted as their raw text. A JSON
                    // token still has its quotes, so it already reads as a C# string.
                    return literal.Value.Value.ToString();

                case MessageNode messageNode:
                    // Builds an anonymous object. Example: mode IS on, level IS 3, t IS $temp
                    // yields new { mode = "on", level = "3", t = GetTopicPayload("temp") }.
                    var keyValuePairs = messageNode.Pairs.Select(pair =>
                    {
                        if (pair.Value is VariableExpression variableExpression)
                        {
                            var variableName = variableExpression.Name;
                            return $"{pair.Key} = GetTopicPayload(\"{variableName}\")";
                        }
                        else if (pair.Value is LiteralExpression { Value.Type: TokenType.STRING or TokenType.JSON })
                        {
                            // A STRING or JSON literal already generates with quotes.
                            return $"{pair.Key} = {Generate(pair.Value)}";
                        }
                        else
                        {
                            // Other values are wrapped in quotes.
                            return $"{pair.Key} = \"{Generate(pair.Value)}\"";
                        }
                    });
                    return $"new {{ {string.Join(", ", keyValuePairs)} }}";
                case IdentifierExpression identifierExpression:
                    if (identifierExpression.Token.Type == TokenType.VARIABLE)
                    {
                        var pureVariableName = identifierExpression.Token.Value.TrimStart('$');
                        return $"GetTopicPayload(\"{pureVariableName}\")";
                    }
                    // Any other identifier stands for itself, as in the literal branch.
                    return identifierExpression.Token.Value;
                case PublishStatement publishStatement:
                    string topic = publishStatement.Topic;
                    string message = Generate(publishStatement.Message);
                    // Example: PUBLISH home/temp TO $t generates
                    // StationRuntime.SendPublishOfTopic("home/temp", GetTopicPayload("t"));.
                    return $"StationRuntime.SendPublishOfTopic(\"{topic}\", {message});";
                case Script script:
                    // Only RunActions is emitted, with each action on its own line.
                    return string.Join("\n", script.RunActions.Select(Generate));
            }
            return "";
        }

        /// <summary>
        /// Escapes each double quote with a backslash, then wraps the whole text in double quotes.
        /// </summary>
        private string FormatMessageForCSharp(string message)
        {
            // This will ensure that the message string is enclosed in double quotes.
            return "\"" + message.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Maps comparison and logical token types to C# operators, and throws for any other type.
        /// </summary>
        public string GetOperatorSymbol(TokenType type)
        {
            switch (type)
            {
                case TokenType.EQUALS:
                    return "==";
                case TokenType.NOT:
                    return "!";
                case TokenType.GREATER_THAN:
                    return ">";
                case TokenType.LOWER_THAN:
                    return "<";
                case TokenType.NOT_EQUALS:
                    return "!=";
                case TokenType.AND:
                    return "&&";
                case TokenType.OR:
                    return "||";
                default:
                    throw new Exception($"Unsupported operator {type}.");
            }
        }

    }

}

/*
 * Unit tests of the Flux script pipeline. Lexer.Tokenize splits text into typed tokens carrying
 * line, column and indentation markers, RefineTokens reclassifies them by context, ASTParser
 * builds statement nodes, and CSharpGenerator turns the tree into C# source. Lex and ToCSharp
 * chain these stages in that order, so most tests feed a script in at one end and compare token
 * types, tree nodes or the exact generated text. Two smaller tests cover the table-driven Parser,
 * which fills string templates from a TokenInfo dictionary, and JsonValidator.
 */
using EvreNia.FluxPrograming;
using EvreNia.FluxProgramming;
using EvreNia.FluxProgramming.Tools;
using Xunit;

namespace EvreNia.Tests
{
    public class FluxTests
    {
        /// <summary>
        /// Shared script: $t is a topic variable, while celsius is a bare word used as a value.
        /// </summary>
        private const string Publish = "PUBLISH sensors/out TO temp IS $t, unit IS celsius";

        private static List<Token> Lex(string script)
        {
            var lexer = new Lexer();
            // Refining works on the raw token list, and ASTParser is always given the refined
            // list.
            return lexer.RefineTokens(lexer.Tokenize(script));
        }

        private static string ToCSharp(string script)
        {
            return new CSharpGenerator().Generate(new ASTParser(Lex(script)).Parse());
        }

        [Fact]
        public void Tokens_RefineKeysAndValues()
        {
            // After refining, the word before each IS becomes KEY, IS becomes EQUALS, $t becomes
            // VARIABLE and the bare celsius becomes VALUE, while the topic stays IDENTIFIER.
            Assert.Equal(new[] { TokenType.PUBLISH, TokenType.IDENTIFIER, TokenType.TO, TokenType.KEY, TokenType.EQUALS, TokenType.VARIABLE,
                TokenType.COMMA, TokenType.KEY, TokenType.EQUALS, TokenType.VALUE }, Lex(Publish).Select(t => t.Type));
        }

        [Theory]
        [InlineData("IS", TokenType.EQUALS)]
        [InlineData("ISLAND", TokenType.IDENTIFIER)]
        [InlineData("ELSE IF", TokenType.ELSE_IF)]
        [InlineData("\"hi\"", TokenType.STRING)]
        [InlineData("\"{}\"", TokenType.JSON)]
        public void Tokenize_TypesByMatchRule(string text, TokenType type)
        {
            // Raw Tokenize without refining: ISLAND shows that keywords match whole words only,
            // ELSE IF comes out as one token, and quoted braces count as JSON rather than STRING.
            Assert.Equal(type, Assert.Single(new Lexer().Tokenize(text)).Type);
        }

        [Fact]
        public void Tokenize_TabsGiveIndentAndDedent()
        {
            // A tab at the start of a line yields INDENT, a line back at column zero yields
            // DEDENT, and the end of input closes the open block with a final DEDENT.
            var types = new Lexer().Tokenize("IF a\n\tSET b TO 1\nELSE\n\tSET b TO 2").Select(t => t.Type);
            Assert.Equal(new[] { TokenType.IF, TokenType.IDENTIFIER, TokenType.INDENT, TokenType.SET, TokenType.IDENTIFIER, TokenType.TO, TokenType.NUMBER,
                TokenType.DEDENT, TokenType.ELSE, TokenType.INDENT, TokenType.SET, TokenType.IDENTIFIER, TokenType.TO, TokenType.NUMBER, TokenType.DEDENT }, types);
        }

        [Fact]
        public void Tokenize_PositionsAndIndentOnlyAfterNewline()
        {
            // The tab after "a" is only whitespace, and the second indented line at the same depth
            // gives no second INDENT.
            var tokens = new Lexer().Tokenize("IF a\tIS b\n\tSET c TO 1\n\tSET d TO 2");
            Assert.Equal(new[] { TokenType.IF, TokenType.IDENTIFIER, TokenType.EQUALS, TokenType.IDENTIFIER, TokenType.INDENT, TokenType.SET, TokenType.IDENTIFIER,
                TokenType.TO, TokenType.NUMBER, TokenType.SET, TokenType.IDENTIFIER, TokenType.TO, TokenType.NUMBER, TokenType.DEDENT }, tokens.Select(t => t.Type));
            // Lines and columns count from 1: in "IF a", the a sits at column 4.
            Assert.Equal((1, 4), (tokens[1].Line, tokens[1].Column));
            // Index 10 is d, because INDENT takes index 4; on the third line the tab counts as one
            // column, so d lands at column 6.
            Assert.Equal((3, 6), (tokens[10].Line, tokens[10].Column));
        }

        [Fact]
        public void AST_BuildsPublishWithPairs()
        {
            // A script with a single statement parses to that statement itself, not to a list.
            var publish = Assert.IsType<PublishStatement>(new ASTParser(Lex(Publish)).Parse());
            var pairs = Assert.IsType<MessageNode>(publish.Message).Pairs;
            Assert.Equal("sensors/out", publish.Topic);
            Assert.Equal(new[] { "temp", "unit" }, pairs.Select(p => p.Key));
            // The variable keeps its name without the $ sign.
            Assert.Equal("t", Assert.IsType<VariableExpression>(pairs[0].Value).Name);
        }

        [Theory]
        [InlineData(Publish, "StationRuntime.SendPublishOfTopic(\"sensors/out\", new { temp = GetTopicPayload(\"t\"), unit = \"celsius\" });")]
        [InlineData("PUBLISH sensors/out TO \"hello\"", "StationRuntime.SendPublishOfTopic(\"sensors/out\", \"hello\");")]
        [InlineData("PUBLISH sensors/out TO reading", "StationRuntime.SendPublishOfTopic(\"sensors/out\", reading);")]
        [InlineData("PUBLISH sensors/out TO 5", "StationRuntime.SendPublishOfTopic(\"sensors/out\", 5);")]
        [InlineData("PUBLISH sensors/out TO \"42\"", "StationRuntime.SendPublishOfTopic(\"sensors/out\", \"42\");")]
        [InlineData("PUBLISH sensors/out TO unit IS \"celsius\"", "StationRuntime.SendPublishOfTopic(\"sensors/out\", new { unit = \"celsius\" });")]
        public void Generate_Publish(string script, string expected)
        {
            // The cases show how the message is rendered. Pairs become an anonymous object and $
            // variables become GetTopicPayload calls. A bare word inside a pair is quoted, but a
            // bare word as the whole message stays an identifier, and numbers and quoted text are
            // kept as written.
            Assert.Equal(expected, ToCSharp(script));
        }

        [Fact]
        public void Generate_IfElseIfElse()
        {
            var script = "IF temp IS 5\n\tSET x TO 1\nELSE IF temp IS 6\n\tSET x TO 2\nELSE\n\tSET x TO 3";
            // In a condition IS becomes ==, block bodies are not indented, and each block ends
            // with a newline.
            Assert.Equal("if (temp == 5)\n{\nx = 1;\n}\nelse if (temp == 6)\n{\nx = 2;\n}\nelse\n{\nx = 3;\n}\n", ToCSharp(script));
        }

        [Theory]
        [InlineData("IF $t ABOVE 1\n\tSET x TO $s", "if (GetTopicPayload(\"t\") > 1)\n{\nx = GetTopicPayload(\"s\");\n}\n")]
        [InlineData("PUBLISH a TO x\nPUBLISH b TO y", "StationRuntime.SendPublishOfTopic(\"a\", x);\nStationRuntime.SendPublishOfTopic(\"b\", y);")]
        public void Generate_VariablesAndSeveralStatements(string script, string expected)
        {
            // ABOVE becomes >, and separate statements are joined by a newline with no trailing
            // one.
            Assert.Equal(expected, ToCSharp(script));
        }

        [Fact]
        public void Parse_PublishWithoutTopic_Throws()
        {
            // A missing topic between PUBLISH and TO must make parsing fail; any exception type
            // passes.
            Assert.ThrowsAny<Exception>(() => new ASTParser(Lex("PUBLISH TO x")).Parse());
        }

        [Fact]
        public void TokenTableParser_EmitsTemplates()
        {
            // Entries are keyed by token type name, and Next lists the token that may follow. In
            // the expected text, PUBLISH's {1} takes the topic, TO's text is appended as it is,
            // and STRING's {0} takes the literal with its quotes.
            var config = new Dictionary<string, TokenInfo>
            {
                { "PUBLISH", new TokenInfo { CSharp = "Publish(\"{1}\"", Next = new List<string> { "TO" } } },
                { "TO", new TokenInfo { CSharp = ", ", UseDirectAppend = true, Next = new List<string> { "STRING" } } },
                { "STRING", new TokenInfo { CSharp = "{0});" } }
            };
            Assert.Equal("Publish(\"sensors/out\", \"hi\");", new Parser(config, Lex("PUBLISH sensors/out TO \"hi\"")).Parse());
        }

        [Theory]
        [InlineData("{\"a\": 1}", true)]
        [InlineData("{a:", false)]
        public void JsonValidator_ChecksJson(string json, bool valid)
        {
            // Well-formed JSON passes, while a cut-off object is rejected.
            Assert.Equal(valid, new JsonValidator().IsValidJson(json));
        }
    }
}

using EvreNia.FluxPrograming;
using EvreNia.FluxProgramming;

// Usage: dotnet run --project examples/FluxToCSharp -- <script.flux>
// Prints the C# generated from a Flux script of PUBLISH and IF statements.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: FluxToCSharp <script.flux>");
    return 2;
}

var lexer = new Lexer();
var tokens = lexer.RefineTokens(lexer.Tokenize(File.ReadAllText(args[0])));

ASTNode node;
var stdout = Console.Out;
Console.SetOut(TextWriter.Null); // ASTParser traces every token it consumes to Console.
try
{
    node = new ASTParser(tokens).Parse();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Parse error: {ex.Message}");
    return 1;
}
finally
{
    Console.SetOut(stdout);
}

if (node == null)
{
    Console.Error.WriteLine("Parse error: the script holds no PUBLISH or IF statement.");
    return 1;
}

Console.WriteLine(new CSharpGenerator().Generate(node).TrimEnd());
return 0;

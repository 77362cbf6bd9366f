/*
 * Syntax-tree root that groups a trigger, start actions and run actions into one script.
 */
namespace EvreNia.FluxProgramming
{
    public class Script : ASTNode
    {
        public ASTNode Trigger { get; set; }
        public List<ASTNode> StartActions { get; set; } = new List<ASTNode>();
        public List<ASTNode> RunActions { get; set; } = new List<ASTNode>();
    }
}

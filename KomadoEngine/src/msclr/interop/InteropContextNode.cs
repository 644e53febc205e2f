/*
 * A context node type whose static flag says no context is needed.
 */
namespace msclr.interop
{
    class InteropContextNode : context_node_base
    {
        public static bool _Needs_Context = false;
    }
}

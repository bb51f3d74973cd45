/*
 * Declares a contract exposing a single read-only IsStatic flag.
 */
namespace RalvoNo
{
    public interface ICompositeLight
    {
        bool IsStatic { get; }
    }
}

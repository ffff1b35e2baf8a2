/*
 * Declares an interface with no members, so an implementer needs nothing.
 */
namespace RalvaVio.Automation.Service.Interface
{
    public interface IProtocolArgs
    {
    }
}

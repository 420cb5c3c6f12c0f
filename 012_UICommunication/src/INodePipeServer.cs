/*
 * Contract for sending requests, responses and status updates over the UI pipe; each send reports
 * success as a bool.
 */
namespace UICommunication
{
    public interface INodePipeServer
    {
        bool Request(SendRequestType requestType, bool response = false);
        bool Respond(SendMessageType type, object data);
        bool UpdateStatus(SendMessageType type, object data);
    }
}

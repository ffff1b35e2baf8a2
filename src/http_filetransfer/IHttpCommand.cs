/*
 * Contract for a handler that processes one HttpListener request and fills in its response.
 */
using System.Net;

namespace http_filetransfer
{
    interface IHttpCommand
    {
        void Process(HttpListenerRequest request,ref HttpListenerResponse response);
    }
}

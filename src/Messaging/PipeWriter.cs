using System;
using System.IO.Pipes;
using NLog;

namespace Tallavel.Messaging
{
    public class PipeWriter
    {
        public PipeWriter(string pipeName, bool throwOnError)
        {
            _pipeName = pipeName;
            _throwOnError = throwOnError;
        }

        public void Write(PipeMessage message)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    // Waits at most 5000 ms for a server, and a timeout lands in the catch below.
                    client.Connect(5000);
                    message.WriteTo(client);
                }
            }
            catch (Exception ex)
            {
                // With throwOnError false a failure is only logged, so the caller cannot tell
                // whether the message arrived.
                if (_throwOnError)
                {
                    throw;
                }
                _logger.Error(ex, "Could not write to pipe {0}", _pipeName);
            }
        }

        private readonly string _pipeName;
        private readonly bool _throwOnError;

        private readonly static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}

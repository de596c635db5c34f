/*
 * Watches how long a player has waited for the server's world save record on one server
 * connection. Asked counts the questions sent on it. Due says when a warning line is due: first
 * after FirstWarning seconds of waiting, then every Repeat seconds. An answer or a new connection
 * starts the wait over.
 */
namespace CyriBex.Inventory
{
    public sealed class ChestRestoreWatch
    {
        public const double FirstWarning = 10, Repeat = 60;
        private object _server;
        private double _since = double.NaN, _nextWarning;

        public int Asked { get; private set; }

        public void Ask(object server)
        {
            Follow(server);
            Asked++;
        }

        public bool Due(object server, double now, out double waited)
        {
            Follow(server);
            if (double.IsNaN(_since)) { _since = now; _nextWarning = now + FirstWarning; }
            waited = now - _since;
            if (now < _nextWarning) return false;
            _nextWarning = now + Repeat;
            return true;
        }

        public void Answered()
        {
            _since = double.NaN;
            Asked = 0;
        }

        public void Clear()
        {
            _server = null;
            Answered();
        }

        private void Follow(object server)
        {
            if (ReferenceEquals(server, _server)) return;
            _server = server;
            Answered();
        }
    }
}

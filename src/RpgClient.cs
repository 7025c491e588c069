using GameNetcodeStuff;

namespace LethalRPG
{
    /// <summary>
    /// Submits an RPG command line: handled in place when this machine is the server, sent to the
    /// server otherwise.
    /// </summary>
    internal static class RpgClient
    {
        /// <summary>
        /// Answers a request locally when this machine IS the server so the UI can react immediately,
        /// otherwise sends it to the server. Only the message send touches the transport.
        /// </summary>
        internal static bool Submit(PlayerControllerB local, string request, bool atTerminal, out bool ok, out string message)
        {
            // terminal commands are flagged when this is the server or the host understands the flag
            if (atTerminal && (RpgState.IsServer || RpgNetwork.HostProtocol >= 1)) request = RpgNetwork.AtTerminal(request);

            if (RpgState.IsServer)
            {
                // The server handles the request in place, and a success marks state dirty so it
                // is sent on to clients.
                ok = RpgServer.HandleRequest(local, request, out message);
                if (ok) RpgNetwork.MarkDirty();
                // Returns false on the server even when ok is true; true only ever means the
                // request went out over the transport.
                return false;
            }
            // On a client, ok only says whether the send worked; the server's answer arrives
            // later.
            ok = RpgNetwork.SendRequest(request, out message);
            return ok;
        }
    }
}

namespace LethalRPG
{
    internal static partial class RpgNetwork
    {
        private sealed partial class OutgoingState
        {
            /// <summary>
            /// Sends the batch to one client. Each JSON and each wire variant is built once, by the
            /// first client that needs it, and shared with the rest of the round. A wire above
            /// StateLimitBytes is not sent: the client is noted as unsent and false comes back.
            /// </summary>
            public bool SendTo(ulong clientId, bool withSettings, bool gzip)
            {
                int i = (withSettings ? 2 : 0) + (gzip ? 1 : 0);
                string text = json[withSettings ? 1 : 0] ??= BuildStatePayload(seq, withSettings, data);
                string state = wire[i] ??= EncodeState(text, gzip);
                if (WireBytes(state) > StateLimitBytes)
                {
                    unsent[i]++;
                    NoteUnsent(clientId, seq);
                    return false;
                }
                Send(MsgState, clientId, state);
                sent[i]++;
                NoteSent(clientId, seq, withSettings);
                return true;
            }
        }
    }
}

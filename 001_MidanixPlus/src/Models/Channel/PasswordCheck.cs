/*
 * Runs a password check with the connected peer as a fixed sequence of JPAKEManager payloads.
 * Payloads are sent through SocketChannel.SendPasswordCheckMessage and received as JSON by the
 * internal *Handle methods. The initiator asks for a password, the other side opens with a Round1
 * payload, and each received round is answered with the next tag until both sides reach
 * RoundFinished. Results go out through PasswordCheckStateChanged, and success carries an AesSic
 * built from the agreed symmetric key. jpakeMger, _Password and _currentPayload carry state
 * between messages, so rounds must arrive in order.
 */
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Security;
using Midanix.Plus.Util;
using System;

namespace Midanix.Plus.Models.Channel
{
    public class PasswordCheck
    {
        private string _TargetUserName;
        private string _LocalUserName;
        private string _Password;
        private JPAKEManager jpakeMger;
        private SocketChannel SocketChannel;
        private bool _IsConnectionInitiator;
        /// <summary>
        /// Payload held back one step: the first payload goes out with Round2, the one derived on
        /// Round1 with Round4, and the one derived on Round3 with RoundFinished.
        /// </summary>
        private byte[] _currentPayload;

        /// <summary>
        /// The object argument is the requested name for PwdRequired, an AesSic for VerifyOK and
        /// null otherwise.
        /// </summary>
        public event Action<PasswordCheckState, object> PasswordCheckStateChanged;

        internal PasswordCheck(CoreContext context)
        {
            this.SocketChannel = context.SocketChannel;
            this._LocalUserName = context.LocalDevice.ID;
            this._IsConnectionInitiator = context.IsConnectionInitiator;
        }

        /// <summary>
        /// The initiator only sends a request and keeps the password until the peer's Round1
        /// arrives. The other side creates its manager now and opens with its first payload as
        /// Round1.
        /// </summary>
        public void StartCheckPassword(string name, string password)
        {
            this._Password = password;
            this._TargetUserName = name;
            if (_IsConnectionInitiator)
            {
                SocketChannel.SendPasswordCheckMessage(new PasswordCheckNeedMessage(_TargetUserName));
            }
            else
            {
                jpakeMger = new JPAKEManager(_LocalUserName, password);
                _currentPayload = jpakeMger.GetFirstPayload();
                SocketChannel.SendPasswordCheckMessage(
                    new PasswordCheckContentMessage(_currentPayload, PayloadState.Round1));
            }
        }

        /// <summary>
        /// Goes through the queued SendCommand path, so nothing is sent unless the channel is
        /// running.
        /// </summary>
        public void CancelCheck()
        {
            SocketChannel.SendCommand(new PasswordCheckCancleMessage(this._TargetUserName));
        }

        internal void PasswordCheckRequireHandle(string json)
        {
            var message = json.FromJson<PasswordCheckNeedMessage>();
            if (message != null)
                this.PasswordCheckStateChanged?.
                    Invoke(PasswordCheckState.PwdRequired, message.Name);
        }

        internal void PasswordCheckCancelHandle(string json)
        {
            this.PasswordCheckStateChanged?.Invoke(PasswordCheckState.CancelPwdCheck, null);
        }

        internal void PasswordCheckErrorHandle(string json)
        {
            this.PasswordCheckStateChanged?.Invoke(PasswordCheckState.VerifyFail, null);
        }

        /// <summary>
        /// Needs jpakeMger from an earlier round; the json is not read.
        /// </summary>
        internal void PasswordCheckOKHandle(string json)
        {
            this.PasswordCheckStateChanged?.
                Invoke(PasswordCheckState.VerifyOK, new AesSic(jpakeMger.GetSymmetricKey()));
        }

        /// <summary>
        /// In rounds one to four, a null from GetNextPayload means the peer's payload was rejected;
        /// that and any exception end in ReportError.
        /// </summary>
        internal void PasswordCheckContentHandle(string json)
        {
            var message = json.FromJson<PasswordCheckContentMessage>();
            if (message == null)
                return;
            try
            {
                PayloadState state = message.PayloadState;
                switch (state)
                {
                    // The side receiving Round1 builds its manager from the password saved by
                    // StartCheckPassword and answers with its own first payload as Round2.
                    case PayloadState.Round1:
                        jpakeMger = new JPAKEManager(_LocalUserName, _Password);
                        _currentPayload = jpakeMger.GetFirstPayload();

                        byte[] nextPayload = jpakeMger.GetNextPayload(message.Payload);
                        if (nextPayload == null)
                        {
                            ReportError();
                            return;
                        }
                        // Raised only after the peer's first payload has been accepted.
                        PasswordCheckStateChanged?.
                            Invoke(PasswordCheckState.StartPwdCheck, null);
                        SocketChannel.SendPasswordCheckMessage(
                            new PasswordCheckContentMessage(_currentPayload, PayloadState.Round2));
                        _currentPayload = nextPayload;
                        break;
                    case PayloadState.Round2:
                        nextPayload = jpakeMger.GetNextPayload(message.Payload);
                        if (nextPayload == null)
                        {
                            ReportError();
                            return;
                        }
                        SocketChannel.SendPasswordCheckMessage(
                            new PasswordCheckContentMessage(nextPayload, PayloadState.Round3));
                        break;
                    case PayloadState.Round3:
                        byte[] nextPayload1 = jpakeMger.GetNextPayload(message.Payload);
                        if (nextPayload1 == null)
                        {
                            ReportError();
                            return;
                        }
                        SocketChannel.SendPasswordCheckMessage(
                             new PasswordCheckContentMessage(_currentPayload, PayloadState.Round4));
                        _currentPayload = nextPayload1;
                        break;
                    case PayloadState.Round4:
                        byte[] nextPayload2 = jpakeMger.GetNextPayload(message.Payload);
                        if (nextPayload2 == null)
                        {
                            ReportError();
                            return;
                        }
                        SocketChannel.SendPasswordCheckMessage(
                            new PasswordCheckContentMessage(nextPayload2, PayloadState.RoundFinished));
                        break;
                    // Here the test is reversed: after the last payload the manager must return
                    // null.
                    case PayloadState.RoundFinished:
                        byte[] payload = jpakeMger.GetNextPayload(message.Payload);
                        if (payload != null)
                        {
                            ReportError();
                            return;
                        }
                        // Only the initiator echoes its saved last payload, so the peer also
                        // reaches RoundFinished; that side sends nothing back, which ends the
                        // exchange.
                        if (_IsConnectionInitiator)
                        {
                            SocketChannel.SendPasswordCheckMessage(
                               new PasswordCheckContentMessage(_currentPayload,
                                       PayloadState.RoundFinished));
                        }
                        _currentPayload = payload;
                        this.PasswordCheckStateChanged?.
                             Invoke(PasswordCheckState.VerifyOK,
                                     new AesSic(jpakeMger.GetSymmetricKey()));
                        break;
                }
            }
            catch
            {
                ReportError();
            }
        }

        /// <summary>
        /// Failure is raised locally before the peer is told through the queued command path.
        /// </summary>
        private void ReportError()
        {
            PasswordCheckStateChanged?.Invoke(PasswordCheckState.VerifyFail, null);
            SocketChannel.SendCommand(new PasswordCheckErrorMessage(_TargetUserName));
        }
    }
}

using System;
using Midanix.Plus.Models.Core;

namespace Midanix.Plus.Models.Interface
{
    /// <summary>
    /// Defines the service provided to share.
    /// </summary>
    public interface ISharable
    {
        /// <summary>
        /// Raised for an incoming peer request; answer it with Accept or Reject on the same
        /// context.
        /// </summary>
        event Action<CoreContext> PeerRequested;

        /// <summary>
        /// Helper method to initialize ISharable with specified device.
        /// No context is created in this method.
        /// </summary>
        /// <param name="device">Device to initialize ISharable with.</param>
        CoreContext Initialize(Device device);

        /// <summary>
        /// Request the ISharable service to connect the peer. Context connection may fail
        /// because the service is unwilling to, or else.
        /// </summary>
        /// <param name="context">The context to connect to peer.</param>
        bool Connect(CoreContext context);

        /// <summary>
        /// Request the ISharable service to cancel the connection before it's established.
        /// If the service is not wiling to connect at the time this method is called, the
        /// service should also not respond to this request.
        /// </summary>
        /// <param name="context">The context to cancel.</param>
        void CancelConnect(CoreContext context);

        /// <summary>
        /// Request the ISharable service to to disconnect with the peer.
        /// </summary>
        /// <param name="context">The context to be disconnected.</param>
        void Disconnect(CoreContext context);

        /// <summary>
        /// Accept the context request connection.
        /// This method is called after ISharable invokes the CoreContextRequested event.
        /// It's implementor's responsiblity to ensure the context passed to this method was requested previously.
        /// </summary>
        /// <param name="context"></param>
        void Accept(CoreContext context);

        /// <summary>
        /// Reject the connection request for the context.
        /// It's implementor's responsiblity to ensure the context passed to this method was requested previously.
        /// </summary>
        /// <param name="context"></param>
        void Reject(CoreContext context);

        /// <summary>
        /// Unpair the remote device from trusted devices list.
        /// </summary>
        /// <param name="context"></param>
        void Unpair(CoreContext context);

        /// <summary>
        /// The type is the metrics SyncType, Manual or Auto, for this run.
        /// </summary>
        void StartAutoSync(CoreContext context, Midanix.Plus.Models.Metrics.SyncType type);
        void StopAutoSync(CoreContext context);
        void EnableAutoSync(CoreContext context);
        void DisableAutoSync(CoreContext context);

        /// <summary>
        /// Shuts down the service as a whole, unlike Disconnect, which ends one context.
        /// </summary>
        void Close();
    }
}

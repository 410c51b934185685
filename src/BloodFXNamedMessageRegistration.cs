/*
 * Keeps a set of named-message handlers registered with whichever CustomMessagingManager is live.
 * EnsureRegistered can be called repeatedly: ShouldRelatch makes it return false while the latched
 * manager is still the live one. When the manager changes, it first detaches from the previous
 * one, raising Unregistering and unregistering each valid handler. It then registers every valid
 * handler, latches the new manager and raises Registered. IsRegistered re-checks the latch; when
 * the manager is stale, it only forgets the latch and raises Unregistering.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>Decides whether the named-message handlers must be registered again.</summary>
    internal static class BloodFXNamedMessageLatch
    {
        internal static bool ShouldRelatch(
            object liveMessagingManager, object latchedMessagingManager, bool sessionEnding)
        {
            // Comparison is by reference: a session that is ending, a missing manager or the same
            // latched instance all return false.
            return !sessionEnding && liveMessagingManager != null &&
                liveMessagingManager != latchedMessagingManager;
        }
    }

    /// <summary>
    /// A named message and its handler, registered with a NetworkManager's
    /// CustomMessagingManager.
    /// </summary>
    internal readonly struct BloodFXNamedMessageHandler
    {
        internal readonly string MessageName;
        internal readonly CustomMessagingManager.HandleNamedMessageDelegate Handler;

        internal BloodFXNamedMessageHandler(
            string messageName, CustomMessagingManager.HandleNamedMessageDelegate handler)
        {
            // Null becomes empty after trimming, so such an entry fails IsValid and is skipped
            // both when registering and when unregistering.
            MessageName = (messageName ?? string.Empty).Trim();
            Handler = handler;
        }

        internal bool IsValid => MessageName.Length > 0 && Handler != null;
    }

    /// <summary>
    /// Registers named message handlers with the live CustomMessagingManager and
    /// registers them again whenever that manager instance changes.
    /// </summary>
    internal sealed class BloodFXNamedMessageRegistration
    {
        private readonly string _label;
        private readonly BloodFXNamedMessageHandler[] _handlers;
        private CustomMessagingManager _registeredMessaging;
        private NetworkManager _registeredNetworkManager;

        internal BloodFXNamedMessageRegistration(
            string label, params BloodFXNamedMessageHandler[] handlers)
        {
            _label = string.IsNullOrWhiteSpace(label) ? "named messages" : label.Trim();
            // A null handler array becomes empty; registration then latches without registering
            // anything.
            _handlers = handlers ?? Array.Empty<BloodFXNamedMessageHandler>();
        }

        /// <summary>
        /// Subscribers are invoked one by one through Raise, so one that throws is logged and does
        /// not stop the others.
        /// </summary>
        internal event Action<NetworkManager> Registered;
        internal event Action<NetworkManager> Unregistering;

        /// <summary>Live and pointer match, not a read-only cached flag.</summary>
        internal bool IsRegistered => VerifyLatch();

        /// <param name="sessionEnding">When true, nothing is registered.</param>
        internal bool EnsureRegistered(bool sessionEnding)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening)
            {
                return false; // before StartClient/StartHost/StartServer
            }

            CustomMessagingManager messaging = network.CustomMessagingManager;
            // This also returns false, with no work, when the live manager is the one already
            // latched.
            if (!BloodFXNamedMessageLatch.ShouldRelatch(
                messaging, _registeredMessaging, sessionEnding))
            {
                return false;
            }

            // Unregistering the old manager's handlers and raising Unregistering happen before any
            // new registration.
            DetachPrevious();
            try
            {
                for (int index = 0; index < _handlers.Length; index++)
                {
                    BloodFXNamedMessageHandler handler = _handlers[index];
                    if (handler.IsValid)
                    {
                        messaging.RegisterNamedMessageHandler(
                            handler.MessageName, handler.Handler);
                    }
                }

                // The latch is set only after every valid handler has registered without throwing.
                _registeredMessaging = messaging;
                _registeredNetworkManager = network;
            }
            catch (Exception exception)
            {
                // With the latch cleared, the next EnsureRegistered call sees a mismatch and tries
                // again.
                _registeredMessaging = null;
                _registeredNetworkManager = null;
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] Registering '{_label}' failed: " +
                    $"{exception.GetType().Name}: {exception.Message}");
                return false;
            }

            // Raised after the latch is set, so a subscriber checking IsRegistered sees true.
            Raise(Registered, network, "Registered");
            return true;
        }

        internal void Detach()
        {
            DetachPrevious();
        }

        private bool VerifyLatch()
        {
            if (_registeredMessaging == null)
            {
                return false;
            }

            NetworkManager network = _registeredNetworkManager;
            // Unity's == treats a destroyed NetworkManager as null, so a destroyed manager counts
            // as stale here.
            if (network == null || !network.IsListening ||
                network.CustomMessagingManager != _registeredMessaging)
            {
                ReleaseStaleLatch();
                return false;
            }

            return true;
        }

        private void ReleaseStaleLatch()
        {
            NetworkManager network = _registeredNetworkManager;
            _registeredMessaging = null;
            _registeredNetworkManager = null;
            // ReferenceEquals checks the plain reference, so Unregistering still fires for a
            // manager Unity already considers destroyed.
            if (!ReferenceEquals(network, null))
            {
                Raise(Unregistering, network, "Unregistering");
            }
        }

        private void DetachPrevious()
        {
            // Returns without raising events when nothing is latched, so calling Detach twice is
            // harmless.
            if (_registeredMessaging == null && ReferenceEquals(_registeredNetworkManager, null))
            {
                return;
            }

            NetworkManager network = _registeredNetworkManager;
            CustomMessagingManager messaging = _registeredMessaging;
            _registeredMessaging = null;
            _registeredNetworkManager = null;

            if (!ReferenceEquals(network, null))
            {
                Raise(Unregistering, network, "Unregistering");
            }

            // Without a latched messaging manager there is nothing to unregister from, but
            // Unregistering has still fired above.
            if (messaging == null)
            {
                return;
            }

            for (int index = 0; index < _handlers.Length; index++)
            {
                BloodFXNamedMessageHandler handler = _handlers[index];
                if (handler.IsValid)
                {
                    try
                    {
                        messaging.UnregisterNamedMessageHandler(handler.MessageName);
                    }
                    catch
                    {
                        // A failed unregister is ignored; the registration is replaced on relatch.
                    }
                }
            }
        }

        private void Raise(
            Action<NetworkManager> handlers, NetworkManager network, string channel)
        {
            // Copying the delegate first means a subscriber added or removed during the loop
            // doesn't change this round.
            Action<NetworkManager> snapshot = handlers;
            if (snapshot == null)
            {
                return;
            }

            foreach (Delegate @delegate in snapshot.GetInvocationList())
            {
                try
                {
                    ((Action<NetworkManager>) @delegate)(network);
                }
                catch (Exception exception)
                {
                    BloodFXBootstrap.Log?.LogWarning(
                        $"[TelviVia.BloodFX] '{_label}' {channel} handler failed: " +
                        $"{exception.GetType().Name}: {exception.Message}");
                }
            }
        }
    }
}

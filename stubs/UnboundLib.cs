// Stand-in for the UnboundLib mod: network events between the peers of a room, the game mode's hooks
// and building custom cards. NetworkingManager.Deliver and GameModeManager.TriggerHook are the host's
// controls for an event from another peer and for the game mode reaching a point.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace UnboundLib
{
    public static class NetworkingManager
    {
        private static readonly Dictionary<string, Action<object[]>> handlers = new Dictionary<string, Action<object[]>>();
        /// <summary>What this peer sent to the room, in order.</summary>
        public static readonly List<(string name, object[] data)> Sent = new List<(string, object[])>();

        public static void RegisterEvent(string name, Action<object[]> handler) { handlers[name] = handler; }

        /// <summary>Sent to the other peers of the room; nothing is sent outside a room.</summary>
        public static void RaiseEvent(string name, params object[] data)
        {
            if (PhotonNetwork.IsConnected && PhotonNetwork.InRoom) Sent.Add((name, data));
        }

        /// <summary>An event from another peer arrives.</summary>
        public static void Deliver(string name, params object[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(data);
        }
    }
}

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler { }

    public static class GameModeManager
    {
        private static readonly List<(string name, Func<IGameModeHandler, IEnumerator> hook)> hooks = new List<(string, Func<IGameModeHandler, IEnumerator>)>();

        public static void AddHook(string name, Func<IGameModeHandler, IEnumerator> hook) { hooks.Add((name, hook)); }

        /// <summary>Runs each hook of that name as a coroutine on the frame loop.</summary>
        public static void TriggerHook(string name)
        {
            foreach (var entry in hooks.Where(h => h.name == name).ToList()) Engine.Run(entry.hook(new Handler()));
        }

        private sealed class Handler : IGameModeHandler { }
    }
}

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        /// <summary>Every card built, for the host to list.</summary>
        public static readonly List<CardInfo> Cards = new List<CardInfo>();

        /// <summary>A card object with the game's card components, set up by the card class.</summary>
        public static void BuildCard<T>() where T : CustomCard
        {
            var card = new GameObject(typeof(T).Name);
            var info = card.AddComponent<CardInfo>();
            var gun = card.AddComponent<Gun>();
            var stats = card.AddComponent<ApplyCardStats>();
            var modifiers = card.AddComponent<CharacterStatModifiers>();
            var block = card.AddComponent<Block>();
            var custom = card.AddComponent<T>();
            custom.SetupCard(info, gun, stats, modifiers, block);
            custom.Describe(info);
            Cards.Add(info);
        }

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block) { }

        /// <summary>Puts the card's title, description and art on its CardInfo.</summary>
        protected virtual void Describe(CardInfo cardInfo) { }

        /// <summary>A player takes the card.</summary>
        public virtual void OnAddCard(Player player) { }
    }
}

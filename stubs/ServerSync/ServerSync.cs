// Stand-in for the rest of the ServerSync library that src/ServerSync/ConfigSync.cs is a part of,
// written from its callers: the server, or a game without one, is the source of truth and sends the
// synchronized entries over the game's routed RPC; a client keeps its own values aside meanwhile.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync;

internal abstract class CustomSyncedValueBase
{
	public object? LocalBaseValue;
	public object? BoxedValue;
	private readonly ConfigSync _configSync;

	protected bool localIsOwner => _configSync.IsSourceOfTruth;

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority) => _configSync = configSync;
}

internal class ConfigSync
{
	internal static readonly List<ConfigSync> ConfigSyncs = new();
	private readonly List<OwnConfigEntryBase> _entries = new();
	private readonly Dictionary<OwnConfigEntryBase, object> _serverValues = new();
	private OwnConfigEntryBase? _lockingEntry;
	private bool _applying;
	public readonly string Name;

	public bool IsSourceOfTruth { get; private set; } = true;

	internal string RpcName => Name + " ConfigSync";

	private bool ServerLocked => _lockingEntry is not null && _serverValues.TryGetValue(_lockingEntry, out object? locked) && locked is true;

	public ConfigSync(string name)
	{
		Name = name;
		ConfigSyncs.Add(this);
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		SyncedConfigEntry<T> synced = new(configEntry);
		_entries.Add(synced);
		configEntry.SettingChanged += (_, _) => OnSettingChanged(synced);
		return synced;
	}

	public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig) => _lockingEntry = AddConfigEntry(lockingConfig);

	private void OnSettingChanged(OwnConfigEntryBase entry)
	{
		if (_applying)
		{
			return;
		}

		if (IsSourceOfTruth)
		{
			if (ZNet.instance != null && ZNet.instance.IsServer())
			{
				Send(ZRoutedRpc.Everybody);
			}
			return;
		}

		// A client's own change is kept aside; the server's value stays while the server locks.
		entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
		if (ServerLocked && _serverValues.TryGetValue(entry, out object? serverValue))
		{
			Apply(entry, serverValue);
		}
	}

	/// <summary>
	/// This stub sends one tab-separated text line per entry, whereas ServerSync itself sends its
	/// values in a ZPackage.
	/// </summary>
	internal void Send(long target) => ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcName,
		string.Join("\n", _entries.Select(e => e.BaseConfig.Definition + "\t" + e.BaseConfig.GetSerializedValue())));

	internal void Receive(long sender, string package)
	{
		if (ZNet.instance == null || ZNet.instance.IsServer())
		{
			return;
		}

		IsSourceOfTruth = false;
		foreach (string[] cells in package.Split('\n').Select(line => line.Split('\t')))
		{
			OwnConfigEntryBase? entry = _entries.Find(e => e.BaseConfig.Definition.ToString() == cells[0]);
			if (entry is null)
			{
				continue;
			}

			entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
			_applying = true;
			entry.BaseConfig.SetSerializedValue(cells[1]);
			_applying = false;
			_serverValues[entry] = entry.BaseConfig.BoxedValue;
		}
	}

	// Leaving the server puts the client's own values back.
	internal void Reset()
	{
		foreach (OwnConfigEntryBase entry in _entries.Where(e => e.LocalBaseValue is not null))
		{
			Apply(entry, entry.LocalBaseValue!);
			entry.LocalBaseValue = null;
		}
		_serverValues.Clear();
		IsSourceOfTruth = true;
	}

	private void Apply(OwnConfigEntryBase entry, object value)
	{
		_applying = true;
		entry.BaseConfig.BoxedValue = value;
		_applying = false;
	}
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake
{
	private static void Postfix()
	{
		foreach (ConfigSync configSync in ConfigSync.ConfigSyncs)
		{
			ZRoutedRpc.instance.Register<string>(configSync.RpcName, configSync.Receive);
		}
	}
}

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class ZNet_OnNewConnection
{
	private static void Postfix(ZNet __instance, ZNetPeer peer)
	{
		if (__instance.IsServer())
		{
			ConfigSync.ConfigSyncs.ForEach(configSync => configSync.Send(peer.m_uid));
		}
	}
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
internal static class ZNet_OnDestroy
{
	private static void Postfix() => ConfigSync.ConfigSyncs.ForEach(configSync => configSync.Reset());
}

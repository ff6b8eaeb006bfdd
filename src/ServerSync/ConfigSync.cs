/*
 * Wraps BepInEx config entries and standalone values so they can be synchronised, each with a
 * LocalBaseValue slot for this client. AssignLocalValue decides whether a new local value replaces
 * the live value or goes into that slot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	public object? LocalBaseValue;
	public abstract ConfigEntryBase BaseConfig { get; }
	public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

	public override ConfigEntryBase BaseConfig => SourceConfig;

	public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }

	public void AssignLocalValue(T value)
	{
		// A null LocalBaseValue means no local value is held aside, so the entry itself is
		// written; otherwise only the held value is replaced.
		if (LocalBaseValue is null)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value { get => (T)BoxedValue!; set => BoxedValue = value; }

	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(
		configSync, identifier, typeof(T), priority)
	{
		Value = value;
	}

	public void AssignLocalValue(T value)
	{
		if (localIsOwner)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly] public bool? ReadOnly = false;
}

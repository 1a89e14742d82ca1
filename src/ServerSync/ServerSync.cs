/*
 * Minimal ServerSync types used by the plugin: a wrapper around a BepInEx config entry, and a
 * custom synced value that notifies subscribers on every change and routes local assignments by
 * ownership.
 */
using System;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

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

    public override ConfigEntryBase BaseConfig => SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
    {
        SourceConfig = sourceConfig;
    }

    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    /// <summary>
    /// Writes straight to the config entry while no local base value is held. Once one is held,
    /// only that stored value is replaced.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        if (LocalBaseValue == null)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}

internal abstract class CustomSyncedValueBase
{
    public object? LocalBaseValue;
    public readonly string Identifier;
    public readonly Type Type;

    private object? boxedValue;

    protected bool localIsOwner;

    public event Action? ValueChanged;

    public object? BoxedValue
    {
        get => boxedValue;
        // ValueChanged fires on every set, even when the new value equals the old one.
        set
        {
            boxedValue = value;
            ValueChanged?.Invoke();
        }
    }

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
    {
        Identifier = identifier;
        Type = type;
        configSync.AddCustomValue(this);
        localIsOwner = configSync.IsSourceOfTruth;
        // Ownership is copied at construction and then followed through SourceOfTruthChanged, so
        // AssignLocalValue sees the current flag.
        configSync.SourceOfTruthChanged += truth => { localIsOwner = truth; };
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        get => (T)BoxedValue!;
        set => BoxedValue = value;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!) : base(configSync, identifier, typeof(T))
    {
        // Setting the initial value already raises ValueChanged, before any caller has had a
        // chance to subscribe.
        Value = value;
    }

    /// <summary>
    /// The owner sets Value, which raises ValueChanged. A non-owner only stores LocalBaseValue, and
    /// no event is raised.
    /// </summary>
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
    public bool? ReadOnly = false;
}

/*
 * Holds the edit state of one credential field and compares the typed input with the stored value.
 * The stored value of a secret field is never preloaded into Value. A blank secret input that has
 * a stored value counts as keeping that value, both for HasChanges and for HasCredentialValue. The
 * Value setter raises notifications for every property computed from it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StockTracker;

public sealed class ProviderCredentialFieldViewModel : INotifyPropertyChanged
{
    private readonly string _savedValue = string.Empty;
    private string _value = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ProviderCredentialFieldViewModel(ProviderCredentialField field, ProviderCredentialSet? savedCredentials)
    {
        Key = field.Key;
        DisplayLabel = field.Label;
        Label = field.IsRequired ? $"{field.Label} *" : field.Label;
        HelpText = field.HelpText;
        IsRequired = field.IsRequired;
        IsSecret = field.IsSecret;
        HasSavedValue = field.IsSecret && (savedCredentials?.HasValue(field.Key) ?? false);
        _savedValue = savedCredentials?.GetValue(field.Key) ?? string.Empty;
        // Only non-secret fields start with their stored value visible. Secret fields start blank.
        _value = !field.IsSecret && savedCredentials is not null
            ? _savedValue
            : string.Empty;
    }

    public string Key { get; }
    public string DisplayLabel { get; }
    public string Label { get; }
    public string HelpText { get; }
    public bool HasHelpText => !string.IsNullOrWhiteSpace(HelpText);
    public bool IsSecret { get; }
    public bool IsRequired { get; }
    public bool HasSavedValue { get; }
    public string SavedSecretText => HasSavedValue ? $"Saved {DisplayLabel}" : string.Empty;
    public bool ShowSavedValueHint => IsSecret && HasSavedValue && string.IsNullOrWhiteSpace(Value);
    /// <summary>
    /// True when the input is nonblank, or when a secret field is left blank but still has a stored
    /// value.
    /// </summary>
    public bool HasCredentialValue => (IsSecret && HasSavedValue && string.IsNullOrWhiteSpace(Value)) || !string.IsNullOrWhiteSpace(Value);
    /// <summary>
    /// Compares the trimmed input with the stored value using ordinal comparison. Example: a
    /// non-secret field saved as "eu" with input " eu " reports no change, and so does a blank
    /// secret field that has a stored value.
    /// </summary>
    public bool HasChanges
    {
        get
        {
            var value = (Value ?? string.Empty).Trim();
            if (IsSecret && HasSavedValue && string.IsNullOrWhiteSpace(value))
                return false;

            return !string.Equals(value, _savedValue, StringComparison.Ordinal);
        }
    }

    public string Value
    {
        get => _value;
        set
        {
            _value = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(ShowSavedValueHint));
            OnPropertyChanged(nameof(HasCredentialValue));
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

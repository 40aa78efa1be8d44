/*
 * Edits one quote provider's credentials at a time: it loads saved values into per-field view
 * models, then saves, clears or live-tests them through the credential store and the provider.
 * LoadAsync rebuilds Fields and increments a load counter, so an earlier load that finishes after
 * a newer one has started drops its result. SaveAsync and ClearAsync write to the store, reload,
 * and only then set their status message, because LoadAsync resets the message. Edits in any field
 * pass up through HandleFieldPropertyChanged, which refreshes the aggregate change and status
 * properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StockTracker;

public sealed class ProviderCredentialEditorViewModel : INotifyPropertyChanged
{
    private readonly IProviderCredentialStore _credentialStore;
    private IQuoteProvider? _provider;
    /// <summary>
    /// Incremented by every LoadAsync call. Each call keeps its own copy and abandons its work
    /// after an await if another load has started since.
    /// </summary>
    private int _loadVersion;
    private string _statusMessage = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ProviderCredentialFieldViewModel> Fields { get; } = new();

    public ProviderCredentialEditorViewModel(IProviderCredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    public bool HasCredentialFields => Fields.Count > 0;
    public bool HasDocumentationUrl => !string.IsNullOrWhiteSpace(DocumentationUrl);
    public string DocumentationUrl => _provider?.CredentialSchema.DocumentationUrl ?? string.Empty;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _statusMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool HasChanges => Fields.Any(credentialField => credentialField.HasChanges);

    /// <summary>
    /// Unsaved edits take priority over saved state. Example: two required fields, one with a saved
    /// or typed value and no edits, gives one missing of two, so "Incomplete credentials". With no
    /// required fields the missing list is empty, so the text is "Credentials saved".
    /// </summary>
    public string CredentialStatusText
    {
        get
        {
            if (!HasCredentialFields)
                return string.Empty;

            if (HasChanges)
                return "Unsaved changes";

            var requiredFields = Fields.Where(credentialField => credentialField.IsRequired).ToArray();
            var missingFields = requiredFields
                .Where(credentialField => !credentialField.HasCredentialValue)
                .ToArray();

            if (missingFields.Length == 0)
                return "Credentials saved";

            if (missingFields.Length == requiredFields.Length)
                return "Not configured";

            return "Incomplete credentials";
        }
    }

    public async Task LoadAsync(IQuoteProvider provider)
    {
        var loadVersion = ++_loadVersion;
        _provider = provider;

        // Handlers are detached before clearing so that discarded field view models stop raising
        // notifications on this editor.
        foreach (var credentialField in Fields)
        {
            credentialField.PropertyChanged -= HandleFieldPropertyChanged;
        }

        Fields.Clear();
        StatusMessage = string.Empty;

        if (_provider == null || !_provider.CredentialSchema.HasFields)
        {
            NotifyStructureChanged();
            return;
        }

        try
        {
            var savedCredentials = await _credentialStore.GetAsync(_provider.ProviderId);
            // After the await, this call returns without adding fields or notifying if a newer
            // LoadAsync has started or the provider has changed.
            if (loadVersion != _loadVersion || !ReferenceEquals(provider, _provider))
                return;

            foreach (var field in provider.CredentialSchema.Fields)
            {
                AddField(new ProviderCredentialFieldViewModel(field, savedCredentials));
            }
        }
        catch (Exception exception)
        {
            // A failure from a superseded load is ignored so it cannot overwrite the status of the
            // current load.
            if (loadVersion != _loadVersion || !ReferenceEquals(provider, _provider))
                return;

            StatusMessage = $"Failed loading saved credentials: {exception.Message}";
        }

        NotifyStructureChanged();
    }

    public async Task SaveAsync()
    {
        if (_provider == null || !_provider.CredentialSchema.HasFields)
            return;

        // Nothing is written when no field differs from its stored value.
        if (!HasChanges)
            return;

        // The set merges the field inputs over the stored values, so validation sees both kept
        // secrets and new edits.
        var credentialSet = await BuildCredentialSetAsync();
        var missingRequiredFields = ProviderCredentialValidation
            .GetMissingRequiredFields(_provider.CredentialSchema, credentialSet)
            .ToArray();

        if (missingRequiredFields.Length > 0)
        {
            StatusMessage = $"Missing required credentials: {string.Join(", ", missingRequiredFields)}.";
            return;
        }

        await _credentialStore.SaveAsync(credentialSet);
        // The reload rebuilds the fields from the store, so secret inputs come back blank with a
        // saved hint and HasChanges is false. The status is set afterward because LoadAsync clears
        // it.
        await LoadAsync(_provider);
        StatusMessage = "Credentials saved.";
    }

    public async Task CheckAsync(string testSymbol, QuoteProviderType quoteType)
    {
        if (_provider == null || !_provider.CredentialSchema.HasFields)
            return;

        var credentials = await BuildCredentialSetAsync();
        var missingRequiredFields = ProviderCredentialValidation
            .GetMissingRequiredFields(_provider.CredentialSchema, credentials)
            .ToArray();

        if (missingRequiredFields.Length > 0)
        {
            StatusMessage = $"Missing required credentials: {string.Join(", ", missingRequiredFields)}.";
            return;
        }

        StatusMessage = $"Checking credentials with {_provider.DisplayName}...";

        try
        {
            // The test request is a single one-share position with the caller's symbol and quote
            // type. The check passes only if the returned dictionary contains testSymbol as a key.
            var positions = new ObservableCollection<Position>
            {
                new()
                {
                    Symbol = testSymbol,
                    Shares = 1,
                    QuoteType = quoteType
                }
            };

            var quotes = await _provider.GetQuotes(positions, credentials);
            if (quotes.ContainsKey(testSymbol))
            {
                StatusMessage = $"Live check passed. Received a quote for {testSymbol}.";
                return;
            }

            StatusMessage = $"Live check completed, but {_provider.DisplayName} did not return a quote for {testSymbol}.";
        }
        catch (Exception exception)
        {
            // Provider error text can echo the request, so any credential value in it is masked
            // before it is shown.
            StatusMessage = $"Live check failed: {RedactCredentialValues(exception.Message, credentials)}";
        }
    }

    public async Task ClearAsync()
    {
        if (_provider == null)
            return;

        await _credentialStore.DeleteAsync(_provider.ProviderId);
        await LoadAsync(_provider);
        StatusMessage = "Credentials cleared.";
    }

    /// <summary>
    /// Starts from the stored values and applies each field's trimmed input. A nonblank input
    /// overwrites the value and a blank input removes the key, except that a blank secret field
    /// with a stored value keeps that value. Example: stored apiKey "x" with a blank secret apiKey
    /// input keeps "x", while a non-secret input of "  " removes its key.
    /// </summary>
    private async Task<ProviderCredentialSet> BuildCredentialSetAsync()
    {
        var provider = _provider ?? throw new InvalidOperationException("A provider must be loaded before credentials can be saved.");
        var savedCredentials = await _credentialStore.GetAsync(provider.ProviderId);
        Dictionary<string, string> values = savedCredentials?.Values is not null
            ? new Dictionary<string, string>(savedCredentials.Values)
            : [];

        foreach (var credentialField in Fields)
        {
            var value = (credentialField.Value ?? string.Empty).Trim();
            if (credentialField.IsSecret && string.IsNullOrWhiteSpace(value) && savedCredentials?.HasValue(credentialField.Key) == true)
                continue;

            if (string.IsNullOrWhiteSpace(value))
            {
                values.Remove(credentialField.Key);
            }
            else
            {
                values[credentialField.Key] = value;
            }
        }

        return new ProviderCredentialSet
        {
            ProviderId = provider.ProviderId,
            Values = values
        };
    }

    /// <summary>
    /// A blank message is replaced by a generic text. Otherwise each nonblank credential value is
    /// swapped for "[redacted]" wherever it appears.
    /// </summary>
    private static string RedactCredentialValues(string message, ProviderCredentialSet credentials)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "The provider test request could not be completed.";

        foreach (var value in credentials.Values.Values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                message = message.Replace(value, "[redacted]");
        }

        return message;
    }

    private void AddField(ProviderCredentialFieldViewModel field)
    {
        field.PropertyChanged += HandleFieldPropertyChanged;
        Fields.Add(field);
    }

    private void HandleFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(CredentialStatusText));
    }

    /// <summary>
    /// Raised after Fields is rebuilt or the provider changes, because every property listed here
    /// depends on the field list or the provider.
    /// </summary>
    private void NotifyStructureChanged()
    {
        OnPropertyChanged(nameof(Fields));
        OnPropertyChanged(nameof(HasCredentialFields));
        OnPropertyChanged(nameof(DocumentationUrl));
        OnPropertyChanged(nameof(HasDocumentationUrl));
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(CredentialStatusText));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

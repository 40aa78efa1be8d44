/*
 * Presents the stock and crypto quote provider settings held by a shared DataModel to a settings
 * window. Provider selections are written back to the model, and the model's own change
 * notifications are relayed as this object's notifications. Two credential editors share the
 * model's credential store, and each is reloaded whenever its matching provider changes. The Can*
 * flags combine the model's CanUpdatePrices with editor state and are re-raised whenever either
 * side changes. Saved, complete stock credentials can be handed to a started sharing service, and
 * Dispose detaches every handler and silences later notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace StockTracker;

public class ProviderSettingsWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The model and both editors hold references to this instance through the handlers attached in
    /// the constructor, so Dispose must detach them again.
    /// </summary>
    private readonly DataModel _model;
    private bool _disposed;

    /// <summary>
    /// Symbols used as test quotes when checking credentials, one for each provider type.
    /// </summary>
    private const string StockCredentialTestSymbol = "AAPL";
    private const string CryptoCredentialTestSymbol = "BTC";

    public ProviderSettingsWindowViewModel(DataModel model)
    {
        _model = model;
        _model.PropertyChanged += HandleDataModelPropertyChanged;

        StockCredentials = new ProviderCredentialEditorViewModel(_model.ProviderCredentialStore);
        CryptoCredentials = new ProviderCredentialEditorViewModel(_model.ProviderCredentialStore);
        StockCredentials.PropertyChanged += HandleCredentialEditorPropertyChanged;
        CryptoCredentials.PropertyChanged += HandleCredentialEditorPropertyChanged;

        // The returned tasks are not awaited, so the constructor returns while both editors may
        // still be loading.
        StockCredentials.LoadAsync(_model.StockQuoteProvider);
        CryptoCredentials.LoadAsync(_model.CryptoQuoteProvider);
    }

    public IQuoteProvider[] StockQuoteProviders => _model.StockQuoteProviders;

    public IQuoteProvider[] CryptoQuoteProviders => _model.CryptoQuoteProviders;

    public IQuoteProvider StockQuoteProvider
    {
        get => _model.StockQuoteProvider;
        set
        {
            // Null and unchanged selections return early, so no notifications are raised for them;
            // dependent tooltip and description names are raised alongside the provider itself.
            if (value is null || value == _model.StockQuoteProvider) return;
            _model.StockQuoteProvider = value;
            OnPropertyChanged(nameof(StockQuoteProvider));
            OnPropertyChanged(nameof(StockQuoteProviderToolTip));
            OnPropertyChanged(nameof(StockQuoteProviderDescription));
        }
    }

    public IQuoteProvider CryptoQuoteProvider
    {
        get => _model.CryptoQuoteProvider;
        set
        {
            if (value is null || value == _model.CryptoQuoteProvider) return;
            _model.CryptoQuoteProvider = value;
            OnPropertyChanged(nameof(CryptoQuoteProvider));
            OnPropertyChanged(nameof(CryptoQuoteProviderToolTip));
            OnPropertyChanged(nameof(CryptoQuoteProviderDescription));
        }
    }

    /// <summary>
    /// When no provider is selected, these text properties fall back to an empty string rather than
    /// null.
    /// </summary>
    public string StockQuoteProviderToolTip => StockQuoteProvider?.ToolTip ?? string.Empty;

    public string CryptoQuoteProviderToolTip => CryptoQuoteProvider?.ToolTip ?? string.Empty;

    public string StockQuoteProviderDescription => StockQuoteProvider?.Description ?? string.Empty;

    public string CryptoQuoteProviderDescription => CryptoQuoteProvider?.Description ?? string.Empty;

    public bool CanUpdatePrices => _model.CanUpdatePrices;

    public ProviderCredentialEditorViewModel StockCredentials { get; }
    public ProviderCredentialEditorViewModel CryptoCredentials { get; }

    /// <summary>
    /// Saving needs unsaved edits, while sharing needs only a provider whose schema has fields;
    /// both are also gated on the model's CanUpdatePrices, and sharing exists only for stock.
    /// </summary>
    public bool CanSaveStockCredentials => CanUpdatePrices && StockCredentials.HasChanges;
    public bool CanShareStockCredentials => CanUpdatePrices && StockCredentials.HasCredentialFields;
    public bool CanSaveCryptoCredentials => CanUpdatePrices && CryptoCredentials.HasChanges;

    public Task SaveStockCredentialsAsync() => StockCredentials.SaveAsync();
    public Task CheckStockCredentialsAsync() => StockCredentials.CheckAsync(StockCredentialTestSymbol, QuoteProviderType.Stock);
    public Task ClearStockCredentialsAsync() => StockCredentials.ClearAsync();
    internal async Task<ProviderCredentialSharingService> StartStockCredentialSharingAsync() =>
        await StartCredentialSharingAsync(_model.StockQuoteProvider, StockCredentials);

    public Task SaveCryptoCredentialsAsync() => CryptoCredentials.SaveAsync();
    public Task CheckCryptoCredentialsAsync() => CryptoCredentials.CheckAsync(CryptoCredentialTestSymbol, QuoteProviderType.Crypto);
    public Task ClearCryptoCredentialsAsync() => CryptoCredentials.ClearAsync();

    /// <summary>
    /// Checks run in a fixed order: the provider needs credentials, the editor has no unsaved
    /// edits, a saved set exists, and every required field is filled. The first failed check throws
    /// InvalidOperationException with a message for the user; otherwise a service is built for one
    /// provider and its saved set and returned already started.
    /// </summary>
    private async Task<ProviderCredentialSharingService> StartCredentialSharingAsync(
        IQuoteProvider provider,
        ProviderCredentialEditorViewModel editor)
    {
        if (provider is null || !provider.CredentialSchema.HasFields)
        {
            throw new InvalidOperationException("The selected provider does not require credentials.");
        }

        // Credentials are read from the store, not the editor, so pending edits would not be
        // shared; blocking here keeps the editor and the shared data the same.
        if (editor.HasChanges)
        {
            throw new InvalidOperationException("Save the credential changes before sharing them with Android.");
        }

        var credentials = await _model.ProviderCredentialStore.GetAsync(provider.ProviderId);

        if (credentials is null)
        {
            throw new InvalidOperationException("No saved credentials were found for the selected provider.");
        }

        // For example, if the schema requires two fields and only one is saved, the message names
        // the missing field.
        string[] missingFields = ProviderCredentialValidation.GetMissingRequiredFields(provider.CredentialSchema, credentials).ToArray();

        if (missingFields.Length > 0)
        {
            throw new InvalidOperationException("Saved credentials are missing: " + string.Join(", ", missingFields) + ".");
        }

        var sharingService = new ProviderCredentialSharingService(
            new List<ProviderCredentialShareProvider>
            {
                new()
                {
                    ProviderId = provider.ProviderId,
                    DisplayName = provider.DisplayName
                }
            },
            new List<ProviderCredentialSet> { credentials });
        sharingService.Start();
        return sharingService;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The _disposed flag makes repeated calls harmless and also mutes OnPropertyChanged.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _model.PropertyChanged -= HandleDataModelPropertyChanged;
        StockCredentials.PropertyChanged -= HandleCredentialEditorPropertyChanged;
        CryptoCredentials.PropertyChanged -= HandleCredentialEditorPropertyChanged;
        _disposed = true;
    }

    /// <summary>
    /// A change to any property of either editor re-raises all three flags, whichever editor sent
    /// it.
    /// </summary>
    private void HandleCredentialEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CanSaveStockCredentials));
        OnPropertyChanged(nameof(CanShareStockCredentials));
        OnPropertyChanged(nameof(CanSaveCryptoCredentials));
    }

    /// <summary>
    /// Only three model properties are relayed; any other property name is ignored. A provider
    /// change also reloads the matching editor so its fields follow the new provider.
    /// </summary>
    private void HandleDataModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DataModel.StockQuoteProvider))
        {
            OnPropertyChanged(nameof(StockQuoteProvider));
            OnPropertyChanged(nameof(StockQuoteProviderToolTip));
            OnPropertyChanged(nameof(StockQuoteProviderDescription));
            StockCredentials.LoadAsync(_model.StockQuoteProvider);
        }
        else if (e.PropertyName == nameof(DataModel.CryptoQuoteProvider))
        {
            OnPropertyChanged(nameof(CryptoQuoteProvider));
            OnPropertyChanged(nameof(CryptoQuoteProviderToolTip));
            OnPropertyChanged(nameof(CryptoQuoteProviderDescription));
            CryptoCredentials.LoadAsync(_model.CryptoQuoteProvider);
        }
        else if (e.PropertyName == nameof(DataModel.CanUpdatePrices))
        {
            OnPropertyChanged(nameof(CanUpdatePrices));
            OnPropertyChanged(nameof(CanSaveStockCredentials));
            OnPropertyChanged(nameof(CanShareStockCredentials));
            OnPropertyChanged(nameof(CanSaveCryptoCredentials));
        }
    }

    [SuppressMessage(
        "Microsoft.Design",
        "CA1030:UseEventsWhereAppropriate",
        Justification = "That's what it's supposed to do."
    )]
    private void OnPropertyChanged(string propertyName)
    {
        // After Dispose, setters and any remaining callers raise nothing.
        if (_disposed) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

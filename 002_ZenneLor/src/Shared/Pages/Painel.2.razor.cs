/*
 * Builds the dashboard panel: it takes a channel store (optional), points and account services,
 * and subscribes to their change events so the page redraws. The three handlers each set a busy
 * flag, redraw, await one service call and clear the flag. Dispose removes the same subscriptions
 * that initialization adds.
 */
using System.Globalization;
using ZenneLor.Services;
using ZenneLor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace ZenneLor.Shared.Pages;

public partial class Painel : ComponentBase, IDisposable
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    [Inject] private IKickLogin KickLogin { get; set; } = null!;
    [Inject] private KickAuthService KickAuth { get; set; } = null!;
    [Inject] private AccountService Account { get; set; } = null!;
    [Inject] private PointsService Points { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;

    private bool _boostBusy;
    private string? _boostError;
    private bool _boostSuccess;
    private bool _autoBoostBusy;
    private bool _verifyBusy;
    private ChannelStore? _store;
    private int? _boostedNoBanco;

    private string DisplayName => Account.Summary?.DisplayName
        ?? KickAuth.LinkedSlug
        ?? Auth.CurrentUser?.Email?.Split('@')[0]
        ?? "você";

    /// <summary>
    /// The live store count wins; the database count is used only when no store exists, otherwise
    /// 0.
    /// </summary>
    private int BoostedCount => _store?.LiveChannels.Count(c => c.IsBoosted) ?? _boostedNoBanco ?? 0;

    protected override async Task OnInitializedAsync()
    {
        // GetService returns null when ChannelStore is not registered, so the store is optional
        // rather than injected.
        _store = Services.GetService<ChannelStore>();
        if (_store != null) _store.OnChange += StateHasChanged;
        Points.OnChange += StateHasChanged;
        Account.OnChange += StateHasChanged;

        // Fallback se o store de canais não estiver disponível.
        if (_store == null)
            _boostedNoBanco = await Points.CountActiveBoostsAsync();
    }

    private async Task HandleBoostClick()
    {
        _boostError = null;
        _boostSuccess = false;
        _boostBusy = true;
        // Redrawing before the await lets the busy state show while the call runs.
        StateHasChanged();

        var error = await Points.BoostAsync(Auth, 1);
        _boostBusy = false;

        if (error is null)
        {
            _boostSuccess = true;
            // With a store, BoostedCount reads live channels, so only the store-less path needs a
            // fresh database count.
            if (_store == null)
                _boostedNoBanco = await Points.CountActiveBoostsAsync();
        }
        else
        {
            _boostError = error;
        }
    }

    private async Task HandleAutoBoostChange(ChangeEventArgs e)
    {
        _autoBoostBusy = true;
        StateHasChanged();
        // Only a boxed true enables auto-boost; null or any other value disables it.
        await Points.SetAutoBoostAsync(Auth, e.Value is true);
        _autoBoostBusy = false;
    }

    private async Task HandleVerify()
    {
        _verifyBusy = true;
        StateHasChanged();
        await KickAuth.LoadLinkedProfileAsync(Auth);
        _verifyBusy = false;
    }

    public void Dispose()
    {
        // This must mirror the subscriptions in OnInitializedAsync, or the services keep calling a
        // disposed component.
        if (_store != null) _store.OnChange -= StateHasChanged;
        Points.OnChange -= StateHasChanged;
        Account.OnChange -= StateHasChanged;
    }
}

/*
 * Polls the channel table over REST and merges the rows into the in-memory Channels list. Newly
 * seen slugs are added muted and get their photos fetched, and vanished channels are dropped only
 * on full passes. Plans are applied every pass, then each channel's live, viewer, start and boost
 * fields are copied from its row.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenneLor.Models;
using Microsoft.JSInterop;

namespace ZenneLor.Services;

/// <summary>
/// The live-status read of ChannelStore (see ChannelStore.cs).
/// </summary>
public partial class ChannelStore
{
    // A cada VoltasListaCompleta voltas lê a lista inteira (e remove os canais que sumiram);
    // nas demais, só os canais ao vivo ou com boost ainda válido.
    // Returns false when the read failed, so the polling loop retries sooner.
    private async Task<bool> RefreshChannelRowsAsync()
    {
        try
        {
            // Post-increment makes a pass full when the counter was a multiple of
            // VoltasListaCompleta, so with a value of 4, passes 0, 4 and 8 read everything.
            bool completa = _voltasCanais++ % VoltasListaCompleta == 0;
            var url = $"/rest/v1/{Tabela}?select={ColunaSlug},boosted_until,ao_vivo,espectadores,ao_vivo_desde";
            if (!completa)
            {
                var agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                // This keeps only rows that are live now or whose boost ends after the current UTC
                // second.
                url += "&or=(ao_vivo.is.true,boosted_until.gt." + agora + ")";
            }

            var rows = await http.GetFromJsonAsync<List<ChannelRow>>(url);
            if (rows == null) return false;

            // Trimmed, lowercased slugs become keys, and duplicate rows keep the first one;
            // channel.Id lookups below depend on this same form.
            var rowsById = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Slug))
                .GroupBy(r => r.Slug!.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First());

            var conhecidos = Channels.Select(c => c.Id).ToHashSet();
            var novos = new List<Channel>();
            foreach (var (slug, linha) in rowsById)
            {
                if (conhecidos.Contains(slug)) continue;
                var novo = new Channel { Slug = linha.Slug!.Trim(), Plataforma = Plataforma, IsMuted = true };
                Channels.Add(novo);
                novos.Add(novo);
            }

            // Only a full read proves a channel is gone, because partial reads leave out offline
            // channels.
            if (completa)
                Channels.RemoveAll(c => !rowsById.ContainsKey(c.Id));

            if (novos.Count > 0)
                await BuscarFotosAsync(novos);

            // Plans are fetched at most once per PlanosInterval but reapplied every pass, so new
            // channels get them too.
            if (DateTimeOffset.UtcNow - _planosEm >= PlanosInterval)
            {
                _planos = await FetchPlansAsync();
                _planosEm = DateTimeOffset.UtcNow;
            }
            ApplyPlans(Channels, _planos);

            foreach (var channel in Channels)
            {
                if (rowsById.TryGetValue(channel.Id, out var row))
                {
                    channel.BoostedUntil = row.BoostedUntil;
                    channel.IsLive = row.AoVivo;
                    channel.ViewerCount = row.Espectadores;
                    channel.StartedAt = row.AoVivo ? row.AoVivoDesde : null;
                }
                else if (!completa)
                {
                    // A partial read leaves out a row only when the channel is neither live nor
                    // boosted, so its live fields are reset and a boost that still looks active
                    // locally is cleared.
                    channel.IsLive = false;
                    channel.ViewerCount = 0;
                    channel.StartedAt = null;
                    if (channel.BoostedUntil > DateTimeOffset.UtcNow)
                        channel.BoostedUntil = null;
                }
            }
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException) { return false; }
    }
}

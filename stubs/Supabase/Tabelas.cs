// Part of the stand-in for the Supabase backend: PostgREST table reads (GET /rest/v1/<table>) on
// channels, canais_twitch, user_points and credit_transactions, with the query operators the app
// sends: select (with alias a:b), eq/neq/gt/gte/lt/lte/in/is filters, or=(...), order, limit.
using System.Globalization;

namespace StubSupabase;

public static class Tabelas
{
    static readonly string[] Reservados = ["select", "order", "limit", "offset", "or"];

    public static IResult Ler(string tabela, HttpRequest r)
    {
        var (u, _) = Estado.DoPedido(r);
        List<Dictionary<string, object?>>? linhas = tabela switch
        {
            "channels" => Canais("kick", "slug"),
            "canais_twitch" => Canais("twitch", "login"),
            // Row-level security: a user sees only their own rows; the anon key sees none.
            "user_points" => u is null ? [] :
            [
                new() { ["user_id"] = u.Id, ["points"] = u.Saldo, ["auto_boost"] = Estado.P(u).AutoBoost, ["watched_seconds"] = Math.Round((decimal)u.HorasAssistidas * 3600, 3) },
            ],
            "credit_transactions" => u is null ? [] : Estado.Transacoes.Where(t => t.UserId == u.Id).Select(t => new Dictionary<string, object?>
            {
                ["id"] = t.Id, ["user_id"] = t.UserId, ["type"] = t.Tipo, ["amount"] = t.Valor,
                ["description"] = t.Descricao, ["balance_after"] = t.SaldoDepois, ["created_at"] = t.Quando,
            }).ToList(),
            _ => null,
        };
        if (linhas is null)
            return Resposta.Json(new { code = "42P01", message = $"relation \"public.{tabela}\" does not exist" }, 404);

        try
        {
            var q = r.Query;
            foreach (var (coluna, valor) in q.Where(p => !Reservados.Contains(p.Key)).Select(p => (p.Key, p.Value.ToString())))
                linhas = linhas.Where(l => Condicao(l, coluna, valor)).ToList();
            if (q["or"].ToString() is { Length: > 2 } ou && ou.StartsWith('(') && ou.EndsWith(')'))
            {
                var partes = Dividir(ou[1..^1]);
                linhas = linhas.Where(l => partes.Any(p => p.Split('.', 2) is [var col, var resto] && Condicao(l, col, resto))).ToList();
            }
            if (q["order"].ToString() is { Length: > 0 } ordem)
                foreach (var termo in ordem.Split(',').Reverse())
                {
                    var pedacos = termo.Split('.');
                    // Only desc is read from each term, and the nullsfirst and nullslast modifiers
                    // that PostgREST honors are ignored, so nulls always sort last ascending and
                    // first descending.
                    Checar(linhas, pedacos[0]);
                    var desc = pedacos.Contains("desc");
                    linhas = (desc ? linhas.OrderByDescending(l => l[pedacos[0]], Comparador) : linhas.OrderBy(l => l[pedacos[0]], Comparador)).ToList();
                }
            if (int.TryParse(q["offset"], out var pular)) linhas = linhas.Skip(pular).ToList();
            if (int.TryParse(q["limit"], out var limite)) linhas = linhas.Take(limite).ToList();
            var colunas = (q["select"].ToString() is { Length: > 0 } s ? s : "*").Split(',');
            return Resposta.Json(linhas.Select(l => Selecionar(l, colunas)).ToList());
        }
        catch (ColunaInexistente e)
        {
            return Resposta.Json(new { code = "42703", message = $"column {tabela}.{e.Message} does not exist" }, 400);
        }
        catch (FormatException e)
        {
            return Resposta.Json(new { code = "22P02", message = e.Message }, 400);
        }
    }

    static List<Dictionary<string, object?>> Canais(string plataforma, string colunaNome) =>
        Estado.Canais.Where(c => c.Plataforma == plataforma).Select(c =>
        {
            var l = new Dictionary<string, object?>
            {
                [colunaNome] = c.Login, ["user_id"] = c.DonoId, ["avatar_url"] = c.AvatarUrl,
                ["boosted_until"] = Estado.ImpulsoDe(c), ["ao_vivo"] = c.AoVivo, ["espectadores"] = Estado.Espectadores(c),
                ["ao_vivo_desde"] = c.AoVivo ? c.AoVivoDesde : null, ["created_at"] = c.CriadoEm,
            };
            if (plataforma == "twitch") l["categoria"] = c.Categoria;
            return l;
        }).ToList();

    sealed class ColunaInexistente(string coluna) : Exception(coluna);

    static void Checar(List<Dictionary<string, object?>> linhas, string coluna)
    {
        // Unknown columns in order, filters or select are caught only when at least one row
        // remains to inspect, whereas PostgREST reports 42703 for them even when the result is
        // empty.
        if (linhas.Count > 0 && !linhas[0].ContainsKey(coluna)) throw new ColunaInexistente(coluna);
    }

    static Dictionary<string, object?> Selecionar(Dictionary<string, object?> l, string[] colunas)
    {
        if (colunas is ["*"]) return l;
        var saida = new Dictionary<string, object?>();
        foreach (var item in colunas.Select(x => x.Trim()))
        {
            var (apelido, coluna) = item.Split(':', 2) is [var a, var b] ? (a, b) : (item, item);
            if (!l.TryGetValue(coluna, out var v)) throw new ColunaInexistente(coluna);
            saida[apelido] = v;
        }
        return saida;
    }

    /// <summary>Splits "a.is.true,b.in.(x,y)" at the commas outside parentheses.</summary>
    static List<string> Dividir(string s)
    {
        var partes = new List<string>();
        int nivel = 0, inicio = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') nivel++;
            else if (s[i] == ')') nivel--;
            else if (s[i] == ',' && nivel == 0) { partes.Add(s[inicio..i]); inicio = i + 1; }
        }
        partes.Add(s[inicio..]);
        return partes;
    }

    /// <summary>One filter "op.value" on a column, e.g. eq.abc, gt.2025-01-01T00:00:00Z, in.(a,b), is.true.</summary>
    static bool Condicao(Dictionary<string, object?> l, string coluna, string filtro)
    {
        if (!l.TryGetValue(coluna, out var v)) throw new ColunaInexistente(coluna);
        var negar = filtro.StartsWith("not.");
        if (negar) filtro = filtro[4..];
        if (filtro.Split('.', 2) is not [var op, var valor]) throw new FormatException($"failed to parse filter ({filtro})");
        // Operators that PostgREST also accepts, such as like and ilike, reach the last arm here
        // and give a 400.
        var ok = op switch
        {
            "is" => valor switch { "null" => v is null, "true" => v is true, "false" => v is false, _ => throw new FormatException($"failed to parse filter (is.{valor})") },
            "in" => valor.StartsWith('(') && valor.EndsWith(')')
                ? v is not null && valor[1..^1].Split(',').Any(x => Comparar(v, x.Trim('"')) == 0)
                : throw new FormatException($"failed to parse filter (in.{valor})"),
            _ when v is null => false,
            "eq" => Comparar(v, valor) == 0,
            "neq" => Comparar(v, valor) != 0,
            "gt" => Comparar(v, valor) > 0,
            "gte" => Comparar(v, valor) >= 0,
            "lt" => Comparar(v, valor) < 0,
            "lte" => Comparar(v, valor) <= 0,
            _ => throw new FormatException($"failed to parse filter ({op}.{valor})"),
        };
        // Negation turns the false result for a null value into true, so not.eq and not.in match
        // rows whose column is null, unlike PostgREST, where SQL NOT on a comparison with null
        // leaves those rows out.
        return ok != negar;
    }

    /// <summary>Compares a column value with a literal read as the column's type.</summary>
    static int Comparar(object v, string literal) => v switch
    {
        DateTimeOffset d => d.CompareTo(DateTimeOffset.Parse(literal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)),
        bool b => b.CompareTo(bool.Parse(literal)),
        int or long or decimal or double => Convert.ToDecimal(v, CultureInfo.InvariantCulture).CompareTo(decimal.Parse(literal, CultureInfo.InvariantCulture)),
        _ => string.CompareOrdinal(v.ToString(), literal),
    };

    static readonly Comparer<object?> Comparador = Comparer<object?>.Create((a, b) =>
        a is null ? (b is null ? 0 : 1) : b is null ? -1 : a is IComparable c ? c.CompareTo(b) : 0);
}

namespace ZenneLor.Services;

// Entradas por provedor externo que o app desktop abre no navegador.

/// <summary>Conecta a Kick e vincula a conta.</summary>
public interface IKickLogin
{
    void AbrirLogin(SupabaseAuthService auth);
}

/// <summary>Entra no app com a conta da Kick.</summary>
public interface IKickEntrar
{
    bool Busy { get; }
    string? LoginError { get; }
    event Action? OnChange;
    void AbrirLogin(SupabaseAuthService auth);
}

/// <summary>Entra no app com a conta do Google.</summary>
public interface IGoogleLogin
{
    string? LoginError { get; }
    event Action? OnChange;
    void AbrirLogin(SupabaseAuthService auth);
}

/// <summary>Abre o tutorial em vídeo.</summary>
public interface ITutorial
{
    void Abrir();
}

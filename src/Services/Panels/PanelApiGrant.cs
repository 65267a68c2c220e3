namespace ObnoTra.Services.Panels;

/// <summary>Panelin bir domain/site için ürettiği FTP erişimi — protokol, host, port,
/// kullanıcı, parola ve kök yol bu veriden gelir</summary>
public sealed record PanelApiGrant(
    string Protocol, string Host, int Port, string User, string Password, string Path);

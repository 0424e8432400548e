namespace Garvora.Auth.Account;

/// <summary>What a deletion removes: the whole company, the owner's own login, or one device.</summary>
public enum AccountKind
{
    Company,
    OwnerLogin,
    Device,
}

namespace JalnoRo.Core.Chat;

/// <summary>Who may see and continue a conversation (TeamAccess for team devices).</summary>
public interface ISessionAccess
{
    bool CanSee(Conversation c);
    bool CanWrite(Conversation c);
    string? EffectiveOwner(string? owner);
    string NameOf(string? uid);
}

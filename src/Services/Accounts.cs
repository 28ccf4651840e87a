namespace SoundyNative.Services;

public enum AuthResult
{
    Ok,
    UserNotFound,
    WrongPassword,
    AlreadyExists,
    InvalidEmail,
    WeakPassword,
    Banned,
    RateLimited,
    InvalidCode,
    CodeExpired,
    Network,
    Unknown,
}

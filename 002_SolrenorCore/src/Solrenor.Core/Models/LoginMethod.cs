namespace Solrenor.Core.Models;

/// <summary>
/// Password is 0, so an unset LoginMethod means Password.
/// </summary>
public enum LoginMethod
{
	Password = 0,
	Kakao = 1,
	Naver = 2,
	Google = 3,
}

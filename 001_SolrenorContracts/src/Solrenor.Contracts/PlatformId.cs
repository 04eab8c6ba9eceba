/*
 * Lists the sites that projects are gathered from; Wishket, the first member, has the numeric
 * value 0.
 */
namespace Solrenor.Contracts;

/// <summary>공고를 모으거나 지원하는 사이트.</summary>
public enum PlatformId
{
    Wishket,
    Kmong,
    Soomgo,
    PjtMarket,
    Elancer,
    Freemoa,
    Saramin,
    JobKorea,
    Remember,
    Carang,
    RocketPunch,
    Wanted,
    WantedGigs,
}

/*
 * The two categories that revenue is split into for statistics: tanning and shop.
 */
namespace RalvaTec.Local.Statistics;

public enum RevenueCategory
{
    Tanning = 0,
    Shop = 1,
}

/*
 * Two portfolio directions, Down and Up, with fixed values zero and one.
 */
namespace Emds.Engines.Models.Portfolio;

public enum PortfolioDirection
{
    Down = 0,
    Up = 1
}

/*
 * Store item categories: Convenience (0) and Cosmetic (1).
 */
namespace Melsavio.Models;

public enum StoreCategory
{
    Convenience,
    Cosmetic
}

/*
 * Records a checkout in progress: its id, purchased lines, and a UTC creation time set at
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Melsavio.Models;

public class PendingCheckout
{
    public string CheckoutId { get; set; } = string.Empty;

    public List<PurchaseLine> Lines { get; set; } = [];

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

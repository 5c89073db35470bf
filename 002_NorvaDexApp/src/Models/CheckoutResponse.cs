namespace NorvaDex.App.Models;

/// <summary>
/// Result of starting a purchase. <see cref="CheckoutUrl"/> is the address of the
/// checkout page.
/// </summary>
public record CheckoutResponse(string CheckoutUrl);

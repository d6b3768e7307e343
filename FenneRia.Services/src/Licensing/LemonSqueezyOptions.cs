namespace FenneRia.Services.Services.Licensing;

/// <summary>Checkout settings of the relayed licence provider; a refused request links to the checkout.</summary>
public class LemonSqueezyOptions
{
    public string CheckoutUrl { get; set; } = "";
}

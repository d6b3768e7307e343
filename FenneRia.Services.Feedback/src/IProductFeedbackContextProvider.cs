namespace FenneRia.Services.Feedback;

/// <summary>
/// Supplies the product facts (name, version, OS, installation id) that every report carries.
/// </summary>
public interface IProductFeedbackContextProvider
{
    ValueTask<ProductFeedbackContext> GetContextAsync(CancellationToken cancellationToken);
}

namespace FenneRia.Persistence.Data
{
    public partial class AnalysisRepository : IAnalysisRepository
    {
    }
}

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The reversal a review change applies to, and the review to store for it.
    /// </summary>
    private struct SelectedReviewTarget
    {
        public ReversalListItem selected;
        public ReviewEntry review;
    }
}

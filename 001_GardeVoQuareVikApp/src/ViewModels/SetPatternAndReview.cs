namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// What a review change does: with suppression set it toggles the finding's pattern,
    /// otherwise it stores the review.
    /// </summary>
    private struct SetPatternAndReview
    {
        public bool suppression;
    }
}

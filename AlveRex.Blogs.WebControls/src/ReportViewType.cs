namespace AlveRex.Blogs.WebControls
{
    /// <summary>
    /// What a RollUpList reports on.
    /// </summary>
    public enum ReportViewType
    {
        LatestPosts,
        LatestUnansweredDiscussionPosts,
        MostActiveAuthors,
        MostRecentArtifacts,
        SiteStatistics
    }
}

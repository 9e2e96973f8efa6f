<%@ Page Language="C#" %>
<%@ Register TagPrefix="alverex" Namespace="AlveRex.Blogs.WebControls" Assembly="AlveRex.Blogs.WebControls" %>
<html>
<head><title>Community</title></head>
<body>
  <h2>Tags</h2>
  <alverex:TagCloud ID="Tags" runat="server" ListName="Posts" TagPageURL="Tags.aspx?Name=" />
  <h2>Latest posts</h2>
  <alverex:RollUpList ID="LatestPosts" runat="server" ReportView="LatestPosts" IncludeSubsites="true" />
  <h2>Unanswered</h2>
  <alverex:RollUpList ID="Unanswered" runat="server" ReportView="LatestUnansweredDiscussionPosts" IncludeSubsites="true" />
  <h2>Most active authors</h2>
  <alverex:RollUpList ID="Authors" runat="server" ReportView="MostActiveAuthors" IncludeSubsites="true" />
  <h2>Recent documents</h2>
  <alverex:RollUpList ID="Documents" runat="server" ReportView="MostRecentArtifacts" IncludeSubsites="true" />
  <h2>Site statistics</h2>
  <alverex:RollUpList ID="Statistics" runat="server" ReportView="SiteStatistics" IncludeSubsites="true" />
</body>
</html>

<%@ Page Language="C#" %>
<html>
<body>
  <form runat="server">
    <asp:Login runat="server" />
  </form>
</body>
</html>

<%@ Page Language="C#" %>
<html>
<body>
  <p>User: <%= HttpUtility.HtmlEncode(User.Identity.Name) %></p>
  <p>Identity type: <%= User.Identity.AuthenticationType %></p>
  <p>Roles: <%= string.Join(", ", Array.FindAll(Roles.GetAllRoles(), User.IsInRole)) %></p>
</body>
</html>

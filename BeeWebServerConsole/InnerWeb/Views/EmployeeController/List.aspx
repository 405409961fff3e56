<%@ Page Language="C#" %>
<%@ Import Namespace="Bee.OPOADemo.Models" %>
<table border="1">
  <tr><th>Id</th><th>UserName</th><th>Phone</th><th>Address</th><th></th></tr>
<% foreach (User user in (System.Collections.IEnumerable)Context.Items["Model"]) { %>
  <tr>
    <td><%= user.Id %></td><td><%: user.UserName %></td><td><%: user.Phone %></td><td><%: user.Address %></td>
    <td><a href="/EmployeeController/Show?id=<%= user.Id %>">Show</a> <a href="/EmployeeController/Delete?id=<%= user.Id %>">Delete</a></td>
  </tr>
<% } %>
</table>

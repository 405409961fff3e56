<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Employees</title></head>
<body>
  <h1>Employees</h1>
  <form method="get" action="/EmployeeController/Index">
    UserName <input name="UserName" value="<%: Request.QueryString["UserName"] %>" /> <input type="submit" value="Filter" />
  </form>
  <p><a href="/EmployeeController/Show?id=0">New employee</a></p>
<% Server.Execute("~/Views/EmployeeController/List.aspx"); %>
</body>
</html>

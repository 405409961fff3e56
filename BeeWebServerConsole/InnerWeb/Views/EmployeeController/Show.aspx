<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Employee</title></head>
<body>
  <h1>Employee</h1>
  <form method="post" action="/EmployeeController/Save">
<% object model = Context.Items["Model"];
   foreach (var property in model.GetType().GetProperties()) {
     object value = property.GetValue(model);
     string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value); %>
    <p><%= property.Name %> <input name="<%= property.Name %>" value="<%: text %>" /></p>
<% } %>
    <input type="submit" value="Save" />
  </form>
  <p><a href="/EmployeeController/Index">Employees</a></p>
</body>
</html>

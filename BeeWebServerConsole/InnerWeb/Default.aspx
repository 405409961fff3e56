<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Bee demo</title></head>
<body>
  <h1>Bee demo</h1>
  <p><a href="/EmployeeController/Index">Employees</a></p>
</body>
</html>

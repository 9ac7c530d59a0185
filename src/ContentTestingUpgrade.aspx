<%@ Page Language="C#" AutoEventWireup="true" Inherits="Sitecore.ContentTesting.Upgrade.ContentTestingUpgrade" %>
<!DOCTYPE html>
<html>
<head>
  <title>Content testing upgrade</title>
  <style>.error { color: red; }</style>
</head>
<body>
  <form id="form1" runat="server">
    <asp:ScriptManager runat="server" />
    <asp:UpdatePanel runat="server">
      <ContentTemplate>
        <asp:Timer ID="ProgressTimer" runat="server" Enabled="false" Interval="1000" OnTick="ProgressTimer_Tick" />
        <asp:CheckBoxList ID="StepList" runat="server" DataTextField="Value" DataValueField="Key" />
        <asp:Button ID="StartButton" runat="server" Text="Start" OnClick="Start" />
        <asp:Literal ID="Output" runat="server" />
      </ContentTemplate>
    </asp:UpdatePanel>
  </form>
</body>
</html>

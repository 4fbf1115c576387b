<%@ Page Title="Polygon overlay" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="GISWebRole._Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <p>Base layer: <asp:FileUpload ID="BaseFile" runat="server" /></p>
    <p>Overlay layer: <asp:FileUpload ID="OverlayFile" runat="server" /></p>
    <p>Operation: <asp:DropDownList ID="Operation" runat="server" />
        <asp:Button ID="Submit" runat="server" Text="Submit" OnClick="Submit_Click" /></p>
    <p><asp:Label ID="Message" runat="server" EnableViewState="false" /></p>
    <p><asp:Label ID="Status" runat="server" /> <asp:Button runat="server" Text="Refresh" /></p>
    <asp:Button ID="Download" runat="server" Text="Download resultdynamic.xml" OnClick="Download_Click" Visible="false" />
</asp:Content>

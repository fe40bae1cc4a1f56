<%@ WebService Language="C#" Class="TELTATRO.LiveHelpServerKit.FeedbackExplorerService, TELTATRO.LiveHelpServerKit" %>

/*
 * The example site: the host's part (the CMS stand-in's services, sign-in and actions) and the
 * plug-in, configured from appsettings.json.
 */
using Dalnonix.Graph.DependencyInjection;
using EPiServer.Hosting;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCmsStandIn(options => builder.Configuration.GetSection("CmsStandIn").Bind(options));
builder.Services.AddContentGraph(options => builder.Configuration.GetSection("Dalnonix:ContentGraph").Bind(options));
builder.Services.AddControllersWithViews();

var app = builder.Build();
app.UseCmsStandIn();
app.MapControllers();
app.Run();

public partial class Program;

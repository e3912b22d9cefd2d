/*
 * Starts the site: builds Umbraco with its composers, sets up its request pipeline, then runs.
 */
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.CreateUmbracoBuilder()
    .AddComposers()
    .Build();

var app = builder.Build();

app.UseUmbraco();

app.Run();

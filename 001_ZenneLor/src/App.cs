/*
 * Root component: a Router that maps the current address to a page component found in this
 * assembly or the shared library and renders it inside MainLayout, or shows a not-found message in the same layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;
namespace ZenneLor;
public class App : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    __builder.OpenComponent<Router>(0);
	// Components that carry a Route attribute are matched in this assembly, such as AjudaNoChat,
	// and in the shared library, such as Painel.
	__builder.AddComponentParameter(1, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Assembly>(typeof(ZenneLor.App).Assembly));
	__builder.AddComponentParameter(11, "AdditionalAssemblies", new[] { typeof(ZenneLor.Services.SupabaseAuthService).Assembly });
	__builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<RouteData>)((routeData) => (__builder_elem) => {
		__builder_elem.OpenComponent<RouteView>(3);
		__builder_elem.AddComponentParameter(4, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<RouteData>(routeData));
		// Pages that declare no layout of their own get MainLayout.
		__builder_elem.AddComponentParameter(5, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(typeof(ZenneLor.Layout.MainLayout)));
		__builder_elem.CloseComponent();
}));
	// Unknown addresses still render inside MainLayout, so the usual layout surrounds the
	// not-found message.
	__builder.AddAttribute(6, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder_elem) => {
		__builder_elem.OpenComponent<LayoutView>(7);
		__builder_elem.AddComponentParameter(8, "Layout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(typeof(ZenneLor.Layout.MainLayout)));
		__builder_elem.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(10, "<p>Página não encontrada.</p>");
}));
		__builder_elem.CloseComponent();
}));
	__builder.CloseComponent();
    }
}

public class _Imports
{
    protected void Execute()
    {
    }
}

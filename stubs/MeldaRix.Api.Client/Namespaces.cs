// Stand-in for the maker's cloud SDK: namespaces that files of this tree import but use nothing
// from.
namespace MeldaRix.Api.Client.Extensions.Tasks
{
}

namespace MeldaRix.Api.Client.Responses
{
}

namespace MeldaRix.Api.Client.Security.Authentication
{
}

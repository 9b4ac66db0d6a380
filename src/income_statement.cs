using MSXML2;
namespace Quarterly_Analysis
{
}

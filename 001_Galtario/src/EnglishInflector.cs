/*
 * Converts English words between plural and singular forms, using one shared API and an en-US
 * culture that are built once, when the class is first used.
 */
using System.Globalization;
using PluralizationService;
using PluralizationService.English;
class EnglishInflector
{
    private static readonly IPluralizationApi Api;
    private static readonly CultureInfo Culture;
    static EnglishInflector()
    {
        PluralizationApiBuilder builder = new PluralizationApiBuilder();
        builder.AddEnglishProvider();
        Api = builder.Build();
        Culture = new CultureInfo("en-US");
    }

    public string Pluralize(string x)
    {
        // A null result from the API returns the input word unchanged.
        return Api.Pluralize(x, Culture) ?? x;
    }

    public string Singularize(string x)
    {
        return Api.Singularize(x, Culture) ?? x;
    }
}

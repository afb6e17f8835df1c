using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

public static class Extensions
{
    public static void AddExternalConfiguration(this HostApplicationBuilder builder)
    {
        var path = builder.Configuration["config"];

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"External configuration file specified by --config does not exist: {path}",
                path);
        }

        builder.Configuration.AddJsonFile(path, optional: false, reloadOnChange: true);
    }
}

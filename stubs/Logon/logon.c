/* Stand-in for the Windows logon API (ADVAPI32.dll LogonUserW): checks a user name and
 * password against stubs/directory.ldif, found next to this library (dladdr).
 * Built as libADVAPI32.so by DirectoryStandIn.csproj; Mono resolves the caller's
 * DllImport("ADVAPI32.dll") to that file in the caller's directory.
 * Mono on Linux passes the strings of that DllImport (CharSet.Auto) as NUL-terminated
 * UTF-8. The domain, logon type and provider are not checked. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Is line "name: value" (case-insensitive name, not a base64 "name::")? Sets *value. */
static int attribute(const char *line, const char *name, const char **value)
{
    size_t n = strlen(name);
    if (strncasecmp(line, name, n) != 0 || line[n] != ':' || line[n + 1] == ':')
        return 0;
    for (*value = line + n + 1; **value == ' '; (*value)++)
        ;
    return 1;
}

/* True when one entry has sAMAccountName == user (ignoring ASCII case) and
 * userPassword == password (exactly). On success *token gets a new non-zero handle. */
int LogonUserW(const char *user, const char *domain, const char *password,
               int logonType, int logonProvider, intptr_t *token)
{
    static intptr_t lastToken;
    Dl_info self;
    char path[4096];
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    int nameMatches = 0, passwordMatches = 0, found = 0;
    const char *slash, *value;
    FILE *file;

    (void)domain; (void)logonType; (void)logonProvider;
    if (token)
        *token = 0;
    if (!user || !password || !dladdr((void *)LogonUserW, &self) || !self.dli_fname)
        return 0;
    slash = strrchr(self.dli_fname, '/');
    snprintf(path, sizeof path, "%.*sdirectory.ldif",
             slash ? (int)(slash - self.dli_fname + 1) : 0, self.dli_fname);
    if (!(file = fopen(path, "r")))
        return 0;
    while (!found && (length = getline(&line, &capacity, file)) >= 0) {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
            line[--length] = '\0';
        if (line[0] == '#')
            continue;
        if (length == 0 || attribute(line, "dn", &value))   /* an entry ends or starts */
            nameMatches = passwordMatches = 0;
        else if (attribute(line, "sAMAccountName", &value))
            nameMatches |= strcasecmp(value, user) == 0;
        else if (attribute(line, "userPassword", &value))
            passwordMatches |= strcmp(value, password) == 0;
        found = nameMatches && passwordMatches;
    }
    free(line);
    fclose(file);
    if (found && token)
        *token = __atomic_add_fetch(&lastToken, 1, __ATOMIC_SEQ_CST);
    return found;
}

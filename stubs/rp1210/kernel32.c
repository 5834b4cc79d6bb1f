/* Stand-in for the parts of Windows' kernel32 that Obtanix.Can calls, for Mono on Linux:
   GetPrivateProfileString over an .ini file, and LoadLibrary / GetProcAddress / FreeLibrary over dlopen. */
#include <ctype.h>
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
  char *end;
  while (isspace((unsigned char)*s))
    s++;
  end = s + strlen(s);
  while (end > s && isspace((unsigned char)end[-1]))
    *--end = '\0';
  return s;
}

/* the value of key in [section] of the file at path, else def; returns the length copied */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *out, int size, const char *path)
{
  char line[1024], found[1024];
  const char *value = def ? def : "";
  int inSection = 0;
  FILE *file = fopen(path, "r");
  if (file)
  {
    while (fgets(line, sizeof line, file))
    {
      char *text = trim(line), *sign;
      if (*text == '[')
      {
        char *close = strchr(text, ']');
        if (close)
          *close = '\0';
        inSection = strcasecmp(trim(text + 1), section) == 0;
      }
      else if (inSection && *text != ';' && (sign = strchr(text, '=')) != NULL)
      {
        *sign = '\0';
        if (strcasecmp(trim(text), key) == 0)
        {
          snprintf(found, sizeof found, "%s", trim(sign + 1));
          value = found;
          break;
        }
      }
    }
    fclose(file);
  }
  if (size <= 0)
    return 0;
  snprintf(out, size, "%s", value);
  return (int)strlen(out);
}

void *LoadLibrary(const char *path)
{
  return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
  return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
  return dlclose(module) == 0;
}

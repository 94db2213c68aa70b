/* Stand-in for Windows' TaskDialogIndirect (comctl32) and SendMessageW (user32): shows the dialog
   in the terminal. One source is built into comctl32.dll.so and user32.dll.so; the dialog's state
   is reached through the hwnd handed to the callback, so the two copies share nothing. */
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*Callback)(void *hwnd, int msg, intptr_t wParam, intptr_t lParam, intptr_t data);

#pragma pack(push, 1)
typedef struct { int id; const wchar16 *text; } Button;
typedef struct {
  uint32_t size; void *parent, *instance; uint32_t flags, commonButtons;
  const wchar16 *title; void *icon; const wchar16 *instruction, *content;
  uint32_t buttonCount; const Button *buttons; int defaultButton;
  uint32_t radioCount; void *radios; int defaultRadio;
  const wchar16 *verification, *expanded, *expandedControl, *collapsedControl;
  void *footerIcon; const wchar16 *footer; Callback callback; intptr_t data; uint32_t width;
} Config;
#pragma pack(pop)

enum { IdCancel = 2, TdnCreated = 0, TdnButtonClicked = 2, TdnTimer = 4, TdfCallbackTimer = 0x800 };

typedef struct { int clicked, range, percent; uint32_t content; } Dialog;

static uint32_t hash(const wchar16 *s) {
  uint32_t h = 2166136261u;
  for (; s && *s; s++) h = (h ^ *s) * 16777619u;
  return h;
}

static void print(const char *prefix, const wchar16 *s) {
  fputs(prefix, stdout);
  for (; s && *s; s++) {
    uint32_t c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
    if (c < 0x80) putchar(c);
    else if (c < 0x800) printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
    else if (c < 0x10000) printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    else printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
  }
  putchar('\n');
  fflush(stdout);
}

intptr_t SendMessageW(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) {
  Dialog *dialog = hwnd;
  switch (msg) {
  case 0x400 + 102: /* TDM_CLICK_BUTTON */
    dialog->clicked = (int)wParam;
    break;
  case 0x400 + 105: /* TDM_SET_PROGRESS_BAR_RANGE: the high word is the maximum */
    dialog->range = (int)(lParam >> 16);
    break;
  case 0x400 + 106: { /* TDM_SET_PROGRESS_BAR_POS */
    int percent = dialog->range > 0 ? (int)(wParam * 100 / dialog->range) : 0;
    if (percent != dialog->percent) {
      dialog->percent = percent;
      printf("[%3d%%]\n", percent);
      fflush(stdout);
    }
    break;
  }
  case 0x400 + 108: { /* TDM_SET_ELEMENT_TEXT: only a new content text is shown */
    uint32_t content = hash((const wchar16 *)lParam);
    if (content != dialog->content) print("", (const wchar16 *)lParam);
    dialog->content = content;
    break;
  }
  }
  return 0;
}

int TaskDialogIndirect(const Config *config, int *button, int *radio, int *verified) {
  Dialog dialog = { 0, 100, 0, hash(config->content) };
  char line[64];
  print("== ", config->title);
  print("", config->instruction);
  print("", config->content);
  if (config->callback) config->callback(&dialog, TdnCreated, 0, 0, config->data);
  if (config->buttonCount > 0) {
    for (uint32_t i = 0; i < config->buttonCount; i++) {
      printf("%u) ", i + 1);
      print("", config->buttons[i].text);
    }
    /* End of input closes the dialog as the caption's close button would. */
    dialog.clicked = IdCancel;
    while (fgets(line, sizeof line, stdin)) {
      unsigned choice;
      if (sscanf(line, "%u", &choice) == 1 && choice >= 1 && choice <= config->buttonCount) {
        dialog.clicked = config->buttons[choice - 1].id;
        break;
      }
      printf("Choose 1 to %u\n", config->buttonCount);
      fflush(stdout);
    }
  } else {
    struct pollfd input = { 0, POLLIN, 0 };
    int terminal = isatty(0);
    for (int ms = 200; !dialog.clicked; ms += 200) {
      /* A line typed on the terminal clicks the dialog's Cancel button. */
      if (terminal ? poll(&input, 1, 200) > 0 : (usleep(200000), 0)) {
        if (!fgets(line, sizeof line, stdin)) clearerr(stdin);
        dialog.clicked = IdCancel;
      } else if ((config->flags & TdfCallbackTimer) && config->callback)
        config->callback(&dialog, TdnTimer, ms, 0, config->data);
    }
  }
  if (config->callback) config->callback(&dialog, TdnButtonClicked, dialog.clicked, 0, config->data);
  if (button) *button = dialog.clicked;
  return 0;
}

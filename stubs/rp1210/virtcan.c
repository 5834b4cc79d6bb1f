/* Stand-in for an RP1210 adapter's vendor library: a virtual adapter, device 1, whose two CAN channels are
   wired together, so all its clients share one bus. Built as VIRTCAN.dll (a shared object) for Mono on Linux.
   Messages in:  extended flag, id big-endian in 2 or 4 bytes, data (at most 8 bytes).
   Messages out: 4 timestamp bytes, extended flag, id big-endian in 2 or 4 bytes, data. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/time.h>
#include <unistd.h>

#define DEVICE_ID 1
#define CHANNELS 2
#define MAX_CLIENTS 16
#define QUEUE_SIZE 256
#define MAX_DATA 8

enum
{
  ERR_NOERROR = 0,
  ERR_INVALID_CLIENT_ID = 129,
  ERR_CLIENT_AREA_FULL = 131,
  ERR_INVALID_DEVICE = 134,
  ERR_INVALID_PROTOCOL = 136,
  ERR_MESSAGE_TOO_LONG = 141,
  ERR_HARDWARE_NOT_RESPONDING = 142,
  ERR_COMMAND_NOT_SUPPORTED = 143
};

enum
{
  RP1210_Set_All_Filters_States_to_Pass = 3,
  RP1210_Flush_Tx_Rx_Buffers = 39,
  RP1210_Get_Protocol_Connection_Speed = 45
};

typedef struct
{
  unsigned char bytes[4 + 1 + 4 + MAX_DATA];
  short size;
} message;

typedef struct
{
  int inUse;
  int channel;
  int filtersPass;
  char baud[16];
  message queue[QUEUE_SIZE];
  int first, count;
} client;

static client clients[MAX_CLIENTS];
static pthread_mutex_t bus = PTHREAD_MUTEX_INITIALIZER;

static client *find(short clientID)
{
  if (clientID < 0 || clientID >= MAX_CLIENTS || !clients[clientID].inUse)
    return NULL;
  return &clients[clientID];
}

/* protocol: "CAN" or "CAN:key=value,key=value..." with Baud and Channel read, the other keys taken as they come */
short RP1210_ClientConnect(void *hwndClient, short deviceID, const char *protocol, int txBufferSize, int rcvBufferSize, short isAppPacketizing)
{
  char settings[256], *setting, *rest;
  char baud[16] = "Auto";
  int channel = 1, id;
  if (deviceID != DEVICE_ID)
    return ERR_INVALID_DEVICE;
  if (strncasecmp(protocol, "CAN", 3) != 0 || (protocol[3] != '\0' && protocol[3] != ':'))
    return ERR_INVALID_PROTOCOL;
  snprintf(settings, sizeof settings, "%s", protocol[3] ? protocol + 4 : "");
  for (setting = strtok_r(settings, ",", &rest); setting; setting = strtok_r(NULL, ",", &rest))
  {
    char *value = strchr(setting, '=');
    if (!value)
      return ERR_INVALID_PROTOCOL;
    *value++ = '\0';
    if (strcasecmp(setting, "Baud") == 0)
      snprintf(baud, sizeof baud, "%s", value);
    else if (strcasecmp(setting, "Channel") == 0)
      channel = atoi(value);
  }
  if (channel < 1 || channel > CHANNELS)
    return ERR_INVALID_DEVICE;
  pthread_mutex_lock(&bus);
  for (id = 0; id < MAX_CLIENTS && clients[id].inUse; id++)
    ;
  if (id < MAX_CLIENTS)
  {
    memset(&clients[id], 0, sizeof clients[id]);
    clients[id].inUse = 1;
    clients[id].channel = channel;
    snprintf(clients[id].baud, sizeof clients[id].baud, "%s", baud);
  }
  pthread_mutex_unlock(&bus);
  return id < MAX_CLIENTS ? (short)id : ERR_CLIENT_AREA_FULL;
}

short RP1210_ClientDisconnect(short clientID)
{
  client *c;
  pthread_mutex_lock(&bus);
  c = find(clientID);
  if (c)
    c->inUse = 0;
  pthread_mutex_unlock(&bus);
  return c ? ERR_NOERROR : ERR_INVALID_CLIENT_ID;
}

/* the frame goes to the queue of every other client whose filters pass */
short RP1210_SendMessage(short clientID, const unsigned char *clientMessage, short messageSize, short notifyStatusOnTx, short blockOnSend)
{
  struct timeval now;
  message m;
  client *sender;
  unsigned int stamp;
  int idSize = (messageSize > 0 && clientMessage[0]) ? 4 : 2;
  int dataSize = messageSize - 1 - idSize, i;
  if (dataSize < 0 || dataSize > MAX_DATA)
    return ERR_MESSAGE_TOO_LONG;
  gettimeofday(&now, NULL);
  stamp = (unsigned int)(now.tv_sec * 1000 + now.tv_usec / 1000);
  for (i = 0; i < 4; i++)
    m.bytes[i] = (unsigned char)(stamp >> (8 * (3 - i)));
  memcpy(m.bytes + 4, clientMessage, messageSize);
  m.size = (short)(4 + messageSize);
  pthread_mutex_lock(&bus);
  sender = find(clientID);
  for (i = 0; sender && i < MAX_CLIENTS; i++)
  {
    client *c = &clients[i];
    if (c != sender && c->inUse && c->filtersPass && c->count < QUEUE_SIZE)
      c->queue[(c->first + c->count++) % QUEUE_SIZE] = m;
  }
  pthread_mutex_unlock(&bus);
  return sender ? ERR_NOERROR : ERR_INVALID_CLIENT_ID;
}

/* non-blocking: the size of the message given back, 0 when none waits, or minus an error code */
short RP1210_ReadMessage(short clientID, unsigned char *apiMessage, short bufferSize, short blockOnRead)
{
  message m;
  client *c;
  pthread_mutex_lock(&bus);
  c = find(clientID);
  if (!c || c->count == 0)
  {
    pthread_mutex_unlock(&bus);
    if (c)
      usleep(1000); /* the time a real adapter's driver call takes */
    return c ? 0 : -ERR_INVALID_CLIENT_ID;
  }
  m = c->queue[c->first];
  c->first = (c->first + 1) % QUEUE_SIZE;
  c->count--;
  pthread_mutex_unlock(&bus);
  if (m.size > bufferSize)
    m.size = bufferSize;
  memcpy(apiMessage, m.bytes, m.size);
  return m.size;
}

/* the bus speed: the client's own, or for an "Auto" client the speed another client set */
static const char *busSpeed(client *c)
{
  int i;
  if (strcasecmp(c->baud, "Auto") != 0)
    return c->baud;
  for (i = 0; i < MAX_CLIENTS; i++)
    if (clients[i].inUse && strcasecmp(clients[i].baud, "Auto") != 0)
      return clients[i].baud;
  return NULL;
}

short RP1210_SendCommand(short commandNumber, short clientID, unsigned char *clientCommand, short messageSize)
{
  short status = ERR_NOERROR;
  const char *speed;
  client *c;
  pthread_mutex_lock(&bus);
  c = find(clientID);
  if (!c)
    status = ERR_INVALID_CLIENT_ID;
  else if (commandNumber == RP1210_Set_All_Filters_States_to_Pass)
    c->filtersPass = 1;
  else if (commandNumber == RP1210_Flush_Tx_Rx_Buffers)
    c->count = 0;
  else if (commandNumber == RP1210_Get_Protocol_Connection_Speed)
  {
    speed = busSpeed(c);
    if (!speed)
      status = ERR_HARDWARE_NOT_RESPONDING;
    else if (clientCommand && messageSize > 0)
      snprintf((char *)clientCommand, messageSize, "%s", speed);
  }
  else
    status = ERR_COMMAND_NOT_SUPPORTED;
  pthread_mutex_unlock(&bus);
  return status;
}

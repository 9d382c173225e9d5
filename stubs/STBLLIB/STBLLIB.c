/*
 * Stand-in for STMicroelectronics' STBLLIB.dll (not ST's code), written from the calls the
 * STFamily_Flash plug-in makes (014 STMWrapper.cs): it speaks the STM32 USART boot-loader
 * protocol (AN3155) on /dev/ttyS<n>, the port the plug-in numbers n.
 * Built with gcc into build/Targets/libSTBLLIB.so, which Mono loads for DllImport("STBLLIB.dll").
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef int32_t BOOL;

enum { SUCCESS = 0x00, NO_CON_AVAILABLE, COM_ALREADY_OPENED, CANT_OPEN_COM, SEND_FAIL, READ_FAIL,
	UNREOGNIZED_DEVICE = 0x12, CMD_NOT_ALLOWED = 0x13, INPUT_PARAMS_ERROR = 0x21 };

/* The boot-loader commands, in the order of the library's Commands structure (15 BOOLs) */
enum { GET, GET_VER_ROPS, GET_ID, SET_SPEED, READ, GO, WRITE, ERASE, ERASE_EXT, WRITE_PROTECT,
	WRITE_TEMP_UNPROTECT, WRITE_PERM_UNPROTECT, READOUT_PROTECT, READOUT_TEMP_UNPROTECT, READOUT_PERM_UNPROTECT };
static const BYTE command_codes[15] = { 0x00, 0x01, 0x02, 0x03, 0x11, 0x21, 0x31, 0x43, 0x44, 0x63, 0x71, 0x73, 0x82, 0x91, 0x92 };
static BOOL commands[15];

static int fd = -1, port, speed, data_bits, parity, timeout_ms = 5000;
static float stop_bits;
static bool flow_control;
static BYTE ack_value;
static WORD max_data_size = 256;

/* ---- Serial port ---- */

static speed_t baud(int rate)
{
	switch (rate) {
	case 9600: return B9600;
	case 19200: return B19200;
	case 38400: return B38400;
	case 57600: return B57600;
	case 115200: return B115200;
	}
	return B0;
}

BYTE TARGET_SetComIntType(BYTE com_int_type)
{
	/* Only the UART interface (0) is served */
	return SUCCESS;
}

BYTE STBL_SetFlowControl(bool val)
{
	flow_control = val;
	return SUCCESS;
}

BYTE SetCOMSettings(int numPort, int32_t speedInBaud, int nbBit, int nbParity, float nbStopBit)
{
	if (fd >= 0)
		return COM_ALREADY_OPENED;
	if (baud(speedInBaud) == B0 || nbBit < 5 || nbBit > 8 || nbParity < 0 || nbParity > 2)
		return INPUT_PARAMS_ERROR;
	port = numPort;
	speed = speedInBaud;
	data_bits = nbBit;
	parity = nbParity;
	stop_bits = nbStopBit;
	return SUCCESS;
}

BYTE COM_Open(void)
{
	static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
	char name[32];
	struct termios t;
	int lines = TIOCM_DTR | TIOCM_RTS;

	if (fd >= 0)
		return COM_ALREADY_OPENED;
	snprintf(name, sizeof name, "/dev/ttyS%d", port);
	if ((fd = open(name, O_RDWR | O_NOCTTY)) < 0)
		return CANT_OPEN_COM;
	tcgetattr(fd, &t);
	cfmakeraw(&t);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB | CRTSCTS);
	t.c_cflag |= CLOCAL | CREAD | sizes[data_bits - 5] | (parity ? PARENB : 0) | (parity == 1 ? PARODD : 0) | (stop_bits >= 2 ? CSTOPB : 0);
	cfsetspeed(&t, baud(speed));
	tcsetattr(fd, TCSANOW, &t);
	/* DTR and RTS follow the flow-control flag; a pseudo-terminal refuses this, which does no harm */
	ioctl(fd, flow_control ? TIOCMBIS : TIOCMBIC, &lines);
	tcflush(fd, TCIOFLUSH);
	return SUCCESS;
}

BYTE COM_Close(void)
{
	if (fd < 0)
		return NO_CON_AVAILABLE;
	close(fd);
	fd = -1;
	return SUCCESS;
}

BOOL COM_is_Open(void)
{
	return fd >= 0;
}

static bool send(const BYTE *data, int count)
{
	return write(fd, data, count) == count;
}

/* Reads count bytes, each within the time-out */
static bool receive(BYTE *data, int count)
{
	struct pollfd p = { fd, POLLIN, 0 };
	int got = 0, n;

	while (got < count) {
		if ((n = poll(&p, 1, timeout_ms)) < 0 && errno == EINTR)
			continue; /* a signal, such as Mono's garbage collector stopping the thread */
		if (n <= 0 || (n = read(fd, data + got, count - got)) <= 0)
			return false;
		got += n;
	}
	return true;
}

/* ---- Boot-loader protocol ---- */

/* Sends bytes and reads the device's answer: ACK is success, anything else a refusal */
static BYTE send_wait_ack(const BYTE *data, int count)
{
	BYTE answer;

	if (fd < 0)
		return NO_CON_AVAILABLE;
	if (!send(data, count))
		return SEND_FAIL;
	if (!receive(&answer, 1))
		return READ_FAIL;
	return answer == ack_value ? SUCCESS : CMD_NOT_ALLOWED;
}

/* Sends a command and its complement, if the device listed it in its answer to GET */
static BYTE command(int index)
{
	BYTE frame[2] = { command_codes[index], command_codes[index] ^ 0xFF };

	return index == GET || commands[index] ? send_wait_ack(frame, 2) : CMD_NOT_ALLOWED;
}

static BYTE send_address(DWORD address)
{
	BYTE frame[5] = { address >> 24, address >> 16, address >> 8, address };

	frame[4] = frame[0] ^ frame[1] ^ frame[2] ^ frame[3];
	return send_wait_ack(frame, 5);
}

BYTE STBL_Init_BL(void)
{
	BYTE sync = 0x7F, answer;

	if (fd < 0)
		return NO_CON_AVAILABLE;
	tcflush(fd, TCIOFLUSH);
	if (!send(&sync, 1))
		return SEND_FAIL;
	/* One leading 0x00 (a line glitch at reset) is skipped */
	if (!receive(&answer, 1) || (answer == 0x00 && !receive(&answer, 1)))
		return READ_FAIL;
	if (answer != 0x79 && answer != 0x75)
		return UNREOGNIZED_DEVICE;
	ack_value = answer;
	return SUCCESS;
}

int GetAckValue(void)
{
	return ack_value;
}

BYTE STBL_GET(BYTE *Version, BOOL *pCmds)
{
	BYTE count, ack, list[256], result = command(GET);
	int i, k;

	if (result != SUCCESS)
		return result;
	if (!receive(&count, 1) || !receive(Version, 1) || !receive(list, count) || !receive(&ack, 1))
		return READ_FAIL;
	memset(commands, 0, sizeof commands);
	for (i = 0; i < count; i++)
		for (k = 0; k < 15; k++)
			if (command_codes[k] == list[i])
				commands[k] = 1;
	if (pCmds)
		memcpy(pCmds, commands, sizeof commands);
	return ack == ack_value ? SUCCESS : CMD_NOT_ALLOWED;
}

BYTE STBL_GET_ID(BYTE *size, BYTE *pID)
{
	BYTE count, ack, id[257], result = command(GET_ID);

	if (result != SUCCESS)
		return result;
	if (!receive(&count, 1) || !receive(id, count + 1) || !receive(&ack, 1))
		return READ_FAIL;
	*size = count + 1;
	if (pID)
		memcpy(pID, id, count + 1);
	return ack == ack_value ? SUCCESS : CMD_NOT_ALLOWED;
}

/* The plug-in erases the whole flash (0xFFFF): FF 00 for ERASE, FF FF 00 for the extended command */
BYTE STBL_ERASE(WORD NbSectors, WORD *pSectors)
{
	static const BYTE global[] = { 0xFF, 0x00 }, global_ext[] = { 0xFF, 0xFF, 0x00 };
	BYTE result;

	if (NbSectors != 0xFFFF)
		return INPUT_PARAMS_ERROR;
	if (commands[ERASE])
		return (result = command(ERASE)) != SUCCESS ? result : send_wait_ack(global, 2);
	return (result = command(ERASE_EXT)) != SUCCESS ? result : send_wait_ack(global_ext, 3);
}

/* Readout (un)protection: the device answers a second ACK when done, then resets */
static BYTE readout(int index)
{
	BYTE answer, result = command(index);

	if (result != SUCCESS)
		return result;
	if (!receive(&answer, 1))
		return READ_FAIL;
	return answer == ack_value ? SUCCESS : CMD_NOT_ALLOWED;
}

BYTE STBL_READOUT_PERM_UNPROTECT(void)
{
	return readout(READOUT_PERM_UNPROTECT);
}

BYTE STBL_READOUT_PROTECT(void)
{
	return readout(READOUT_PROTECT);
}

BYTE SetPaketSize(WORD size)
{
	if (size == 0 || size > 256)
		return INPUT_PARAMS_ERROR;
	max_data_size = size;
	return SUCCESS;
}

/* WRITE MEMORY: the address, then N-1, the data (a multiple of 4 bytes, padded with 0xFF) and their XOR */
static BYTE write_chunk(DWORD address, const BYTE *data, int count)
{
	BYTE frame[258], result;
	int n = (count + 3) & ~3, i;

	memset(frame, 0xFF, sizeof frame);
	memcpy(frame + 1, data, count);
	frame[0] = frame[n + 1] = n - 1;
	for (i = 1; i <= n; i++)
		frame[n + 1] ^= frame[i];
	if ((result = command(WRITE)) != SUCCESS || (result = send_address(address)) != SUCCESS)
		return result;
	return send_wait_ack(frame, n + 2);
}

/* READ MEMORY: the address, then N-1 and its complement; the device sends N bytes; they must match */
static BYTE verify_chunk(DWORD address, const BYTE *data, int count)
{
	BYTE length[2] = { count - 1, (count - 1) ^ 0xFF }, flash[256], result;

	if ((result = command(READ)) != SUCCESS || (result = send_address(address)) != SUCCESS
		|| (result = send_wait_ack(length, 2)) != SUCCESS)
		return result;
	if (!receive(flash, count))
		return READ_FAIL;
	return memcmp(flash, data, count) ? CMD_NOT_ALLOWED : SUCCESS;
}

/* Runs a step over the data in packets of the packet size, leaving out packets of 0xFF only when asked */
static BYTE each_packet(DWORD address, const BYTE *data, DWORD length, BOOL skip_ff, BYTE (*step)(DWORD, const BYTE *, int))
{
	DWORD done;
	int count, i;
	BYTE result;

	for (done = 0; done < length; done += count) {
		count = length - done < max_data_size ? length - done : max_data_size;
		for (i = 0; skip_ff && i < count && data[done + i] == 0xFF; i++)
			;
		if (i < count && (result = step(address + done, data + done, count)) != SUCCESS)
			return result;
	}
	return SUCCESS;
}

BYTE STBL_DNLOAD(DWORD Address, BYTE *pData, DWORD Length, BOOL bTruncateLeadFFForDnLoad)
{
	return each_packet(Address, pData, Length, bTruncateLeadFFForDnLoad, write_chunk);
}

BYTE STBL_VERIFY(DWORD Address, BYTE *pData, DWORD Length, BOOL bTruncateLeadFFForDnLoad)
{
	return each_packet(Address, pData, Length, bTruncateLeadFFForDnLoad, verify_chunk);
}

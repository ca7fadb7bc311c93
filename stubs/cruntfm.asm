*
* cruntfm.asm  STAND-IN for the FM machine's start-up routines
*
* The FM machine is a device and is not rebuilt here. These routines do
* not read its command line or its timer: they are plain stand-ins.
*   _GETPRM  gives main argc = 0 and an empty argv (argv[0] = 0)
*   _RTIMER  stores a timer value of 0
*

*-----------------------------------------
* leaves argc at 0,s and argv at 2,s for the main call that follows
*-----------------------------------------
_GETPRM proc
 puls x
 leay @argv,pcr
 pshs y
 ldd #0
 pshs d
 jmp ,x
@argv fdb 0
 endp

*-----------------------------------------
* stores the timer value (always 0 here) at the pointer at 2,s
* (2 bytes are written; the start-up code has already cleared the work area)
*-----------------------------------------
_RTIMER proc
 ldx 2,s
 ldd #0
 std ,x
 rts
 endp

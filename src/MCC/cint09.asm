*
* cint09.asm  integer runtime for the code that MCC generates (6809)
*
* Values on the S stack are big-endian. A 32-bit value in registers is
* D = high word, X = low word. Every routine keeps U and DP and uses
* only the stack for work space.
*

*-----------------------------------------
* D = -D
*-----------------------------------------
_NEGD proc
 nega
 negb
 sbca #0
 rts
 endp

*-----------------------------------------
* D = low 16 bits of D * X
*-----------------------------------------
_MULS16 proc
 pshs d,x
 lda 1,s
 ldb 3,s
 mul
 pshs d
 lda 2,s
 ldb 5,s
 mul
 addb ,s
 stb ,s
 lda 3,s
 ldb 4,s
 mul
 addb ,s
 tfr b,a
 ldb 1,s
 leas 6,s
 rts
 endp

*-----------------------------------------
* unsigned D / X : D = quotient, X = remainder
*-----------------------------------------
_DIVU16 proc
 pshs d,x
 clra
 clrb
 ldx #16
@loop lsl 1,s
 rol ,s
 rolb
 rola
 bcs @sub
 cmpd 2,s
 blo @next
@sub subd 2,s
 inc 1,s
@next leax -1,x
 bne @loop
 tfr d,x
 puls d
 leas 2,s
 rts
 endp

*-----------------------------------------
* unsigned D % X : D = remainder
*-----------------------------------------
_MODU16 proc
 bsr _DIVU16
 tfr x,d
 rts
 endp

*-----------------------------------------
* signed D / X, truncated toward zero
* D = quotient, X = remainder (sign of the dividend)
*-----------------------------------------
_DIVS16 proc
 pshs d,x
 tsta
 bpl @l1
 nega
 negb
 sbca #0
@l1 exg d,x
 tsta
 bpl @l2
 nega
 negb
 sbca #0
@l2 exg d,x
 bsr _DIVU16
 tst ,s
 bpl @l3
 exg d,x
 nega
 negb
 sbca #0
 exg d,x
@l3 pshs a
 lda 1,s
 eora 3,s
 puls a
 bpl @l4
 nega
 negb
 sbca #0
@l4 leas 4,s
 rts
 endp

*-----------------------------------------
* signed D % X : D = remainder (sign of the dividend)
*-----------------------------------------
_MODS16 proc
 bsr _DIVS16
 tfr x,d
 rts
 endp

*-----------------------------------------
* D << X (X >= 16 gives 0)
*-----------------------------------------
_SLS16 proc
 cmpx #16
 bhs @zero
 leax ,x
 beq @done
@loop lslb
 rola
 leax -1,x
 bne @loop
@done rts
@zero clra
 clrb
 rts
 endp

* a left shift is the same for unsigned values
_SLU16 proc
 bra _SLS16
 endp

*-----------------------------------------
* D >> X arithmetic (X >= 16 gives the sign in every bit)
*-----------------------------------------
_SRS16 proc
 cmpx #15
 bls @l1
 ldx #15
@l1 leax ,x
 beq @done
@loop asra
 rorb
 leax -1,x
 bne @loop
@done rts
 endp

*-----------------------------------------
* D >> X logical (X >= 16 gives 0)
*-----------------------------------------
_SRU16 proc
 cmpx #16
 bhs @zero
 leax ,x
 beq @done
@loop lsra
 rorb
 leax -1,x
 bne @loop
@done rts
@zero clra
 clrb
 rts
 endp

*-----------------------------------------
* 16-bit compares of D (left) with X (right)
* D = 1 when true, 0 when false; Z is set when D = 0
*-----------------------------------------
_BEQ16 proc
 pshs x
 cmpd ,s++
 beq @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BNE16 proc
 pshs x
 cmpd ,s++
 bne @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BGT16 proc
 pshs x
 cmpd ,s++
 bgt @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BLT16 proc
 pshs x
 cmpd ,s++
 blt @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BGE16 proc
 pshs x
 cmpd ,s++
 bge @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BLE16 proc
 pshs x
 cmpd ,s++
 ble @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BHI16 proc
 pshs x
 cmpd ,s++
 bhi @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BLO16 proc
 pshs x
 cmpd ,s++
 blo @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BHS16 proc
 pshs x
 cmpd ,s++
 bhs @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BLS16 proc
 pshs x
 cmpd ,s++
 bls @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

*-----------------------------------------
* D:X = D sign-extended to 32 bits
*-----------------------------------------
_SEX32 proc
 tfr d,x
 tfr a,b
 sex
 tfr a,b
 rts
 endp

*-----------------------------------------
* Z is set when D:X = 0 (D and X are kept)
*-----------------------------------------
_TST32 proc
 cmpd #0
 bne @l1
 cmpx #0
@l1 rts
 endp

*-----------------------------------------
* 32-bit operations: right in D:X, left at the caller's 0,s
* the result is written over the left
*-----------------------------------------
_ADDS32 proc
 exg d,x
 addd 4,s
 std 4,s
 tfr x,d
 adcb 3,s
 adca 2,s
 std 2,s
 rts
 endp

_AND32 proc
 anda 2,s
 andb 3,s
 std 2,s
 tfr x,d
 anda 4,s
 andb 5,s
 std 4,s
 rts
 endp

_OR32 proc
 ora 2,s
 orb 3,s
 std 2,s
 tfr x,d
 ora 4,s
 orb 5,s
 std 4,s
 rts
 endp

_EOR32 proc
 eora 2,s
 eorb 3,s
 std 2,s
 tfr x,d
 eora 4,s
 eorb 5,s
 std 4,s
 rts
 endp

*-----------------------------------------
* low 32 bits of left * right
* a3..a0 = left, b3..b0 = right, r3..r0 = result (byte 3 highest)
*-----------------------------------------
_MULS32 proc
 pshs d,x
 leas -4,s
* 0-3,s r3..r0  4-7,s b3..b0  10-13,s a3..a0
 lda 13,s
 ldb 7,s
 mul
 std 2,s
 lda 12,s
 ldb 6,s
 mul
 std ,s
 lda 11,s
 ldb 7,s
 mul
 addd ,s
 std ,s
 lda 13,s
 ldb 5,s
 mul
 addd ,s
 std ,s
 lda 10,s
 ldb 7,s
 mul
 addb ,s
 stb ,s
 lda 11,s
 ldb 6,s
 mul
 addb ,s
 stb ,s
 lda 12,s
 ldb 5,s
 mul
 addb ,s
 stb ,s
 lda 13,s
 ldb 4,s
 mul
 addb ,s
 stb ,s
 lda 12,s
 ldb 7,s
 mul
 addd 1,s
 std 1,s
 bcc @l1
 inc ,s
@l1 lda 13,s
 ldb 6,s
 mul
 addd 1,s
 std 1,s
 bcc @l2
 inc ,s
@l2 ldd ,s
 std 10,s
 ldd 2,s
 std 12,s
 leas 8,s
 rts
 endp

*-----------------------------------------
* unsigned left / right : quotient over the left, D:X = remainder
*-----------------------------------------
_DIVU32 proc
 pshs d,x
 clra
 clrb
 pshs d
 pshs d
 lda #32
 pshs a
* 0,s count  1-4,s remainder  5-8,s divisor  11-14,s dividend/quotient
@loop lsl 14,s
 rol 13,s
 rol 12,s
 rol 11,s
 rol 4,s
 rol 3,s
 rol 2,s
 rol 1,s
 bcs @sub
 ldd 1,s
 cmpd 5,s
 bhi @sub
 blo @next
 ldd 3,s
 cmpd 7,s
 blo @next
@sub ldd 3,s
 subd 7,s
 std 3,s
 ldd 1,s
 sbcb 6,s
 sbca 5,s
 std 1,s
 inc 14,s
@next dec ,s
 bne @loop
 ldd 1,s
 ldx 3,s
 leas 9,s
 rts
 endp

*-----------------------------------------
* unsigned left % right : remainder over the left
*-----------------------------------------
_MODU32 proc
 pshs d,x
 ldd 6,s
 ldx 8,s
 pshs d,x
 ldd 4,s
 ldx 6,s
 bsr _DIVU32
 std 10,s
 stx 12,s
 leas 8,s
 rts
 endp

*-----------------------------------------
* signed left / right, truncated toward zero
* quotient over the left, D:X = remainder (sign of the dividend)
*-----------------------------------------
_DIVS32 proc
 pshs d,x
 eora 6,s
 pshs a
 ldd 7,s
 ldx 9,s
 pshs d,x
* 0-3,s |dividend|  4,s quotient sign  5-8,s |divisor|  11-14,s dividend
 tsta
 bpl @l1
 leax ,s
 bsr _NEGD32
@l1 tst 5,s
 bpl @l2
 leax 5,s
 bsr _NEGD32
@l2 ldd 5,s
 ldx 7,s
 bsr _DIVU32
 std 5,s
 stx 7,s
 tst 4,s
 bpl @l3
 leax ,s
 bsr _NEGD32
@l3 tst 11,s
 bpl @l4
 leax 5,s
 bsr _NEGD32
@l4 ldd ,s
 std 11,s
 ldd 2,s
 std 13,s
 ldd 5,s
 ldx 7,s
 leas 9,s
 rts
 endp

*-----------------------------------------
* signed left % right : remainder (sign of the dividend) over the left
*-----------------------------------------
_MODS32 proc
 pshs d,x
 ldd 6,s
 ldx 8,s
 pshs d,x
 ldd 4,s
 ldx 6,s
 bsr _DIVS32
 std 10,s
 stx 12,s
 leas 8,s
 rts
 endp

*-----------------------------------------
* the 4 bytes at X negated in place
*-----------------------------------------
_NEGD32 proc
 ldd #0
 subd 2,x
 std 2,x
 ldd #0
 sbcb 1,x
 sbca ,x
 std ,x
 rts
 endp

*-----------------------------------------
* the 4 bytes at X shifted in place by D
*-----------------------------------------
_SLS32 proc
 cmpd #32
 bhs @zero
 tstb
 beq @done
@loop lsl 3,x
 rol 2,x
 rol 1,x
 rol ,x
 decb
 bne @loop
@done rts
@zero clra
 clrb
 std ,x
 std 2,x
 rts
 endp

* a left shift is the same for unsigned values
_SLU32 proc
 bra _SLS32
 endp

_SRS32 proc
 cmpd #31
 bls @l1
 ldb #31
@l1 tstb
 beq @done
@loop asr ,x
 ror 1,x
 ror 2,x
 ror 3,x
 decb
 bne @loop
@done rts
 endp

_SRU32 proc
 cmpd #32
 bhs @zero
 tstb
 beq @done
@loop lsr ,x
 ror 1,x
 ror 2,x
 ror 3,x
 decb
 bne @loop
@done rts
@zero clra
 clrb
 std ,x
 std 2,x
 rts
 endp

*-----------------------------------------
* 32-bit compares of the 4 bytes at X (left) with those at Y (right)
* D = 1 when true, 0 when false; Z is set when D = 0
*-----------------------------------------
_BEQ32 proc
 ldd ,x
 cmpd ,y
 bne @f
 ldd 2,x
 cmpd 2,y
 beq @t
@f ldd #0
 rts
@t ldd #1
 rts
 endp

_BNE32 proc
 ldd ,x
 cmpd ,y
 bne @t
 ldd 2,x
 cmpd 2,y
 bne @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BGT32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
 bhi @t
 bra @f
@h bgt @t
@f ldd #0
 rts
@t ldd #1
 rts
 endp

_BLT32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
 blo @t
 bra @f
@h blt @t
@f ldd #0
 rts
@t ldd #1
 rts
 endp

_BGE32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
 bhs @t
 bra @f
@h bgt @t
@f ldd #0
 rts
@t ldd #1
 rts
 endp

_BLE32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
 bls @t
 bra @f
@h blt @t
@f ldd #0
 rts
@t ldd #1
 rts
 endp

_BHI32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
@h bhi @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BLO32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
@h blo @t
 ldd #0
 rts
@t ldd #1
 rts
 endp

_BHS32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
 bhs @t
 bra @f
@h bhi @t
@f ldd #0
 rts
@t ldd #1
 rts
 endp

_BLS32 proc
 ldd ,x
 cmpd ,y
 bne @h
 ldd 2,x
 cmpd 2,y
 bls @t
 bra @f
@h blo @t
@f ldd #0
 rts
@t ldd #1
 rts
 endp

*-----------------------------------------
* copy D bytes from X to Y (X is kept)
*-----------------------------------------
_TRNX2Y proc
 pshs d,x
@loop ldd ,s
 beq @done
 subd #1
 std ,s
 lda ,x+
 sta ,y+
 bra @loop
@done puls d,x,pc
 endp

MODULE MainModule
    VAR num counter := 0;
    PERS num speedFactor := 1;
    CONST jointtarget jHome := [[0,0,0,0,30,0],[9E9,9E9,9E9,9E9,9E9,9E9]];
    VAR robtarget pPick := [[500,0,400],[0,0,1,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]];
    VAR num offsets{3} := [1,2,3];

    PROC main()
        VAR num moves := 0;
        MoveAbsJ [[0,0,0,0,30,0],[9E9,9E9,9E9,9E9,9E9,9E9]]\NoEOffs, v1000, fine, tool0;
        MoveAbsJ [[20,10,-10,0,45,30],[9E9,9E9,9E9,9E9,9E9,9E9]]\NoEOffs, v1000, fine, tool0;
        MoveAbsJ [[30,15,5,10,40,-20],[9E9,9E9,9E9,9E9,9E9,9E9]]\NoEOffs, v1000, fine, tool0;
    ENDPROC
ENDMODULE
